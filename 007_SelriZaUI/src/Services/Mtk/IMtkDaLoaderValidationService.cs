using SelriZa.UI.Models.Mtk;
using System.IO;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkDaLoaderValidationService, the program's implementation.</summary>
public interface IMtkDaLoaderValidationService
{
    MtkDaLoaderValidationResult Validate(MtkDaLoaderProfile? profile, MtkEngineProfile? engineProfile, MtkOperationType operationType);
}
