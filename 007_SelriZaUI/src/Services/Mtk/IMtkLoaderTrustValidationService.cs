using SelriZa.UI.Models.Mtk;
using System.IO;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLoaderTrustValidationService, the program's implementation.</summary>
public interface IMtkLoaderTrustValidationService
{
    MtkDaLoaderValidationResult ValidateTrust(MtkLoaderCandidate candidate, MtkEngineProfile? engineProfile, MtkOperationType operationType, bool requireHashValidation, bool requireTrustedSource);
}
