using SelriZa.UI.Models.Mtk;
using System.Linq;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLabRecommendationService, the program's implementation.</summary>
public interface IMtkLabRecommendationService
{
    MtkLabRecommendation BuildRecommendation(MtkLabVerificationSession session, out string message);
}
