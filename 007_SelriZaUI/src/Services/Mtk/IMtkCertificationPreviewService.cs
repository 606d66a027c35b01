using SelriZa.UI.Models.Mtk;
using System.Linq;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkCertificationPreviewService, the program's implementation.</summary>
public interface IMtkCertificationPreviewService
{
    MtkCertificationPreview BuildPreview(MtkSupportProfile? profile, MtkLabSupportPreview labPreview);
}
