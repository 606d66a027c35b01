using System.IO;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkOperationProfileService, the program's implementation.</summary>
public interface IMtkOperationProfileService
{
    UI.Models.Mtk.MtkEngineProfile? LoadEngineProfile(string profileName);
    IReadOnlyList<UI.Models.Mtk.MtkEngineProfile> LoadEngineProfiles();
    IReadOnlyList<UI.Models.Mtk.MtkOperationProfile> LoadOperationProfiles();
}
