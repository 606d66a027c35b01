using System.Text.RegularExpressions;

namespace SelriZa.UI.Services;

/// <summary>
/// Finds a photo of a phone model for the device panel: a copy already in the local cache, or the
/// image of the model's page on iFixit (as ApplePartImageLookupService does for parts), saved to
/// the cache. Returns the local file path, or null when nothing is found.
/// </summary>
public sealed class DeviceImageLookupService
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Regex DeviceLinkRegex = new("href=[\"'](?<value>(?:https://www\\.ifixit\\.com)?/Device/[^\"'?#]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OgImageRegex = new("<meta[^>]+property=[\"']og:image[\"'][^>]+content=[\"'](?<value>[^\"']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static DeviceImageLookupService() => HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SelriZa/1.4");

    public string CacheFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "DeviceImages");

    public async Task<string?> FindImageAsync(string? manufacturer, string model, CancellationToken cancellationToken)
    {
        var name = $"{manufacturer} {model}".Trim();
        if (string.IsNullOrWhiteSpace(model) || model == "-")
            return null;

        var cached = Path.Combine(CacheFolder, string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? c : '_')) + ".jpg");
        if (File.Exists(cached))
            return cached;

        try
        {
            var search = await HttpClient.GetStringAsync("https://www.ifixit.com/Search?query=" + Uri.EscapeDataString(name), cancellationToken);
            var link = DeviceLinkRegex.Match(search);
            if (!link.Success)
                return null;
            var page = await HttpClient.GetStringAsync(new Uri(new Uri("https://www.ifixit.com"), link.Groups["value"].Value), cancellationToken);
            var image = OgImageRegex.Match(page);
            if (!image.Success)
                return null;
            Directory.CreateDirectory(CacheFolder);
            await File.WriteAllBytesAsync(cached, await HttpClient.GetByteArrayAsync(image.Groups["value"].Value, cancellationToken), cancellationToken);
            return cached;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }
}
