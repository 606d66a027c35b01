using System.Text.Json;

namespace SelriZa.UI.Services.Firmware;

/// <summary>
/// Where the firmware providers search: firmware-sources.json beside the program
/// ({"SearchBaseUrl": "http://..."}) replaces the search address a provider is written with;
/// without it each provider keeps its own.
/// </summary>
public static class FirmwareSourceSettings
{
    public const string FileName = "firmware-sources.json";

    public static string Resolve(string defaultUrl)
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
            return defaultUrl;
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.TryGetProperty("SearchBaseUrl", out var value) && value.GetString() is { Length: > 0 } url ? url : defaultUrl;
    }
}
