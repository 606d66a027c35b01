using System.Text.Json;

namespace SelriZa.UI.Services.Firmware;

/// <summary>
/// Where the firmware providers look: firmware-sources.json beside the program replaces an address
/// a provider is written with, by name ({"SearchBaseUrl": "http://...", "MiFirmBaseUrl": ...,
/// "MiuiRomBaseUrl": ...}); a name it does not hold keeps the provider's own address.
/// </summary>
public static class FirmwareSourceSettings
{
    public const string FileName = "firmware-sources.json";

    public static string Resolve(string name, string defaultUrl)
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
            return defaultUrl;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.TryGetProperty(name, out var value) && value.GetString() is { Length: > 0 } url ? url : defaultUrl;
    }
}
