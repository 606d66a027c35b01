using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkOperationProfileService : IMtkOperationProfileService
{
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Returns null when no profile matches. Names compare case-insensitively, and if the file
    /// repeats a name the first entry wins.
    /// </summary>
    public UI.Models.Mtk.MtkEngineProfile? LoadEngineProfile(string profileName) =>
        LoadEngineProfiles().FirstOrDefault(x => x.ProfileName.Equals(profileName, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<UI.Models.Mtk.MtkEngineProfile> LoadEngineProfiles()
    {
        var path = MtkSupportMatrixService.ResolveConfigPath("MtkEngineProfiles.json");
        // A missing file yields an empty list rather than an exception, the same as an unreadable
        // one.
        if (!File.Exists(path))
            return Array.Empty<UI.Models.Mtk.MtkEngineProfile>();

        try
        {
            var profiles = JsonSerializer.Deserialize<List<UI.Models.Mtk.MtkEngineProfile>>(File.ReadAllText(path), _jsonOptions);
            // A file holding only a JSON null deserializes to null, which is turned into an empty
            // list here.
            return profiles ?? new List<UI.Models.Mtk.MtkEngineProfile>();
        }
        catch
        {
            // Any read or parse failure is swallowed, so callers cannot tell a corrupt file from
            // an absent one.
            return Array.Empty<UI.Models.Mtk.MtkEngineProfile>();
        }
    }

    /// <summary>
    /// Operation profiles are fixed in code, not read from configuration, and a new array is built
    /// on each call.
    /// </summary>
    public IReadOnlyList<UI.Models.Mtk.MtkOperationProfile> LoadOperationProfiles() =>
        new[]
        {
            new UI.Models.Mtk.MtkOperationProfile
            {
                OperationType = UI.Models.Mtk.MtkOperationType.UnlockBootloader,
                DefaultRiskLevel = UI.Models.Mtk.MtkRiskLevel.High,
                RequiredSafetyCheckIds = new List<string> { "ownership", "customer-consent", "data-loss", "unlock-warning", "risk-accepted" }
            },
            new UI.Models.Mtk.MtkOperationProfile
            {
                OperationType = UI.Models.Mtk.MtkOperationType.RelockBootloader,
                DefaultRiskLevel = UI.Models.Mtk.MtkRiskLevel.Blocked,
                RequiredSafetyCheckIds = new List<string> { "stock-rom", "custom-image-risk", "bootloop-risk", "customer-consent", "risk-accepted" }
            }
        };
}
