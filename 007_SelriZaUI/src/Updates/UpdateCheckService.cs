using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace SelriZa.UI.Updates;

/// <summary>
/// Reads the update manifest from the address in update.json beside the program
/// ({"ManifestUrl": "https://..."}) and compares its version with this build's.
/// </summary>
public class UpdateCheckService
{
    public const string SettingsFileName = "update.json";

    private readonly HttpClient _httpClient;

    public UpdateCheckService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        var result = new UpdateCheckResult { CurrentVersion = CurrentVersion };
        var manifestUrl = ReadManifestUrl();
        if (manifestUrl is null)
        {
            result.ErrorMessage = "Guncelleme adresi ayarlanmadi (" + SettingsFileName + ").";
            return result;
        }

        try
        {
            var manifest = await _httpClient.GetFromJsonAsync<AppUpdateManifest>(manifestUrl, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken);
            if (manifest is null || !Version.TryParse(manifest.Version, out var latest))
            {
                result.ErrorMessage = "Guncelleme bilgisi okunamadi.";
                return result;
            }

            result.Success = true;
            result.Manifest = manifest;
            result.LatestVersion = manifest.Version;
            result.IsUpdateAvailable = Version.TryParse(result.CurrentVersion, out var current) && latest > current;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            result.ErrorMessage = "Guncelleme sunucusuna ulasilamadi: " + ex.Message;
        }

        return result;
    }

    private static Uri? ReadManifestUrl()
    {
        var path = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
        try
        {
            using var document = JsonDocument.Parse(File.Exists(path) ? File.ReadAllText(path) : "{}");
            return document.RootElement.TryGetProperty("ManifestUrl", out var value) && Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri) ? uri : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
