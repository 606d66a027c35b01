using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Firmware;

/// <summary>
/// Reads a MiFirm ROM page and returns its fastest direct download link (the first .zip or .tgz
/// file link on the page), or null when the page has none.
/// </summary>
public class MiFirmBrowserMirrorResolver
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Regex FileLinkRegex = new("href=[\"'](?<url>https?://[^\"']+\\.(?:zip|tgz))[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<string?> ResolveAsync(string metadataUrl, CancellationToken cancellationToken)
    {
        var page = await HttpClient.GetStringAsync(metadataUrl, cancellationToken);
        var match = FileLinkRegex.Match(page);
        return match.Success ? match.Groups["url"].Value : null;
    }
}
