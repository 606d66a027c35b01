using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLoaderAutoSelectionService, the program's implementation.</summary>
public interface IMtkLoaderAutoSelectionService
{
    MtkLoaderAutoSelectionResult Select( MtkDeviceInfo deviceInfo, MtkSupportProfile supportProfile, MtkEngineProfile engineProfile, MtkOperationType operationType, IEnumerable<MtkDaLoaderProfile> manualProfiles, MtkAuthorizedLoaderLibrary authorizedLibrary, MtkEngineSettings settings);
}
