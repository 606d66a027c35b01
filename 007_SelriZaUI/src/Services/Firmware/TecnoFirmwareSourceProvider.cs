/*
 * Finds firmware download pages for a brand by running one web search restricted to a list of
 * hosts and scraping the result entries embedded in the returned page. SearchAsync normalizes the
 * query and sends the search. ParseResults keeps only entries whose URL is on one of the hosts and
 * whose title and description contain every query word, then fills in model, codename, version and
 * Android version with heuristic regexes. The brand and hosts come from the constructor, so a
 * derived class reuses the whole search. At most 20 deduplicated results come back in page order,
 * and failures other than cancellation yield an empty list.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

public class TecnoFirmwareSourceProvider : IFirmwareSourceProvider
{
    private static string BraveSearchBaseUrl => FirmwareSourceSettings.Resolve("SearchBaseUrl", "https://search.brave.com/search");

    private static readonly HttpClient HttpClient = new();

    private static readonly Regex ResultRegex = new(
        "url:\"(?<url>https?://[^\\\"]+)\",full_title:\"(?<title>(?:\\\\.|[^\\\"])*)\",description:\"(?<description>(?:\\\\.|[^\\\"])*)\"(?:,page_age:\"(?<pageAge>[^\"]+)\")?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    private readonly string _brand;
    private readonly string[] _hosts;

    public TecnoFirmwareSourceProvider() : this("Tecno", "tecnofirmware.com", "firmware.repairtofix.com")
    {
    }

    /// <summary>The same search for another brand, on the firmware hosts given.</summary>
    protected TecnoFirmwareSourceProvider(string brand, params string[] hosts)
    {
        _brand = brand;
        _hosts = hosts;
        SupportedBrands = [brand];
    }

    public string Name => _brand + " Firmware Source";

    public IReadOnlyList<string> SupportedBrands { get; }

    public async Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(
        string brand,
        string query,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            return [];

        if (!SupportedBrands.Any(x => string.Equals(x, brand, StringComparison.OrdinalIgnoreCase)))
            return [];

        try
        {
            var normalizedQuery = NormalizeQuery(query);
            // With hosts a and b and brand B, the query "Phone  10" becomes "site:a OR site:b B
            // Phone 10 firmware".
            var braveQuery =
                string.Join(" OR ", _hosts.Select(host => "site:" + host)) + " " + _brand + " " + normalizedQuery + " firmware";
            var url = BraveSearchBaseUrl + "?source=web&q=" + Uri.EscapeDataString(braveQuery);

            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            // Duplicate URLs are collapsed ignoring case, keeping the first, and at most 20
            // results are kept in the order the page listed them.
            return ParseResults(html, normalizedQuery)
                .Where(x => !string.IsNullOrWhiteSpace(x.DownloadUrl))
                .GroupBy(x => x.DownloadUrl, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Take(20)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Any other failure, including a non-success status, returns an empty list, the same
            // result as a search with no matches.
            return [];
        }
    }

    private List<FirmwareSearchResult> ParseResults(string html, string query)
    {
        var results = new List<FirmwareSearchResult>();

        foreach (Match match in ResultRegex.Matches(html))
        {
            var rawUrl = match.Groups["url"].Value;
            // The URL is unescaped before parsing; entries whose text is not an absolute URI are
            // skipped.
            var unescapedUrl = Regex.Unescape(rawUrl).Replace("\\/", "/").Trim();
            if (!Uri.TryCreate(unescapedUrl, UriKind.Absolute, out var uri))
                continue;

            var hostName = uri.Host.ToLowerInvariant();
            if (!_hosts.Any(host => hostName.Contains(host)))
                continue;

            var title = UnescapeJs(match.Groups["title"].Value);
            var description = UnescapeJs(match.Groups["description"].Value);
            if (!MatchesQuery(title, description, query))
                continue;

            var codename = ExtractCodename(unescapedUrl, title);
            var model = ExtractModel(title, query);
            var version = ExtractVersion(title, description);
            var androidVersion = ExtractAndroidVersion(description);
            var releaseDate = TryParseDate(match.Groups["pageAge"].Value);

            // Region is always "Unknown"; a host containing the first default host gets one source
            // label, and every other host gets the second.
            results.Add(new FirmwareSearchResult
            {
                Brand = _brand,
                Model = model,
                Codename = codename,
                Region = "Unknown",
                Version = version,
                AndroidVersion = androidVersion,
                RomType = "Firmware Package",
                FileSize = string.Empty,
                ReleaseDate = releaseDate,
                DownloadUrl = unescapedUrl,
                SourceName = hostName.Contains("tecnofirmware.com") ? "Tecno Public Source" : "RepairToFix",
                FileName = BuildFileName(title, query)
            });
        }

        return results;
    }

    private static string NormalizeQuery(string query)
    {
        return Regex.Replace(query ?? string.Empty, @"\s+", " ").Trim();
    }

    private static bool MatchesQuery(string title, string description, string query)
    {
        var haystack = (title + " " + description).ToLowerInvariant();
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every token must appear as a case-insensitive substring: "Phone 10 Pro" needs "phone",
        // "10" and "pro"; an empty query matches everything.
        return tokens.Length == 0 || tokens.All(token => haystack.Contains(token.ToLowerInvariant()));
    }

    private static string ExtractModel(string title, string query)
    {
        // Example: "Phone 10 Firmware Download - Stock Rom" loses both phrases and the trailing "
        // - ", leaving "Phone 10"; if nothing is left, the query is used.
        var cleaned = title
            .Replace("Firmware Download", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Stock Rom", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("| Firmware", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim([' ', '-', '|']);

        return !string.IsNullOrWhiteSpace(cleaned) ? cleaned : query;
    }

    private static string ExtractCodename(string url, string title)
    {
        // Searches the last URL path segment, then the title, for the first word of one to four
        // letters followed by one to four digits: the segment "phone-10-ki7" gives "KI7".
        var urlCandidate = url.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        var text = urlCandidate + " " + title;
        var match = Regex.Match(text, @"\b([A-Z]{1,4}[0-9]{1,4}[A-Z0-9]*)\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    private static string ExtractVersion(string title, string description)
    {
        var combined = title + " " + description;
        // The earliest match in the text wins, whichever pattern it fits: "Android 13 with V12"
        // gives "Android 13"; no match gives "Unknown".
        var match = Regex.Match(combined, @"\bV[0-9]{2,6}\b|\bXOS\s*[0-9.]+\b|\bAndroid\s*[0-9]+\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.Trim() : "Unknown";
    }

    private static string ExtractAndroidVersion(string description)
    {
        var match = Regex.Match(description ?? string.Empty, @"Android\s*(?<android>[0-9]+)", RegexOptions.IgnoreCase);
        // Only the description is searched; no match gives an empty string.
        return match.Success ? "Android " + match.Groups["android"].Value : string.Empty;
    }

    private static DateTimeOffset? TryParseDate(string value)
    {
        // An absent page_age gives null; text without an offset is read as UTC.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string BuildFileName(string title, string query)
    {
        // Runs of other characters become underscores: "Phone 10 | Firmware" gives
        // "Phone_10_Firmware.zip"; an empty result falls back to a fixed name.
        var sanitized = Regex.Replace(string.IsNullOrWhiteSpace(title) ? query : title, @"[^A-Za-z0-9]+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(sanitized) ? "tecno_firmware.zip" : sanitized + ".zip";
    }

    private static string UnescapeJs(string value)
    {
        return Regex.Unescape(value ?? string.Empty)
            .Replace("\\/", "/")
            .Trim();
    }
}
