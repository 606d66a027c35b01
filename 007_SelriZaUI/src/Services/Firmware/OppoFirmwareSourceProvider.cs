/*
 * Finds downloadable firmware packages for one brand. It sends a site-restricted web search to a
 * configurable search endpoint and scrapes the result objects embedded in the returned HTML.
 * SearchAsync checks the brand and query, fetches the page and passes it to ParseResults.
 * ParseResults keeps only hits on the two accepted hosts whose text contains every query word, and
 * static helpers fill in each result's fields from the title, description and URL. The HTTP
 * client, regex and helpers are static and keep no per-call state.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

public class OppoFirmwareSourceProvider : IFirmwareSourceProvider
{
    /// <summary>
    /// One client is shared by every call and every instance of this provider, so connections are
    /// reused rather than opened per search.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Picks out records shaped like url:"…",full_title:"…",description:"…" with an optional
    /// page_age:"…", as embedded in the result page's script data; quoted values may contain
    /// backslash escapes, which are decoded later.
    /// </summary>
    private static readonly Regex ResultRegex = new(
        @"url:""(?<url>https?://[^""]+)"",full_title:""(?<title>(?:\\.|[^""])*)"",description:""(?<description>(?:\\.|[^""])*)""(?:,page_age:""(?<pageAge>[^""]+)"")?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Read on each access, so a changed SearchBaseUrl setting applies to the next search.
    /// </summary>
    private static string BraveSearchBaseUrl => FirmwareSourceSettings.Resolve("SearchBaseUrl", "https://search.brave.com/search");

    public string Name => "Oppo Firmware Source";
    public IReadOnlyList<string> SupportedBrands { get; } = ["Oppo"];

    public async Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(string brand, string query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<FirmwareSearchResult>();

        // Any other brand gets an empty list without a request being made.
        if (!SupportedBrands.Any(x => string.Equals(x, brand, StringComparison.OrdinalIgnoreCase)))
            return Array.Empty<FirmwareSearchResult>();

        try
        {
            var normalizedQuery = NormalizeQuery(query);
            // Repeated whitespace is collapsed first, so "A78   5G" is sent and matched as "A78
            // 5G".
            var searchQuery = $"site:oppofirmware.com OR site:firmwarefile.com Oppo {normalizedQuery} firmware";
            var url = $"{BraveSearchBaseUrl}?source=web&q={Uri.EscapeDataString(searchQuery)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            // Duplicates are dropped by download URL regardless of case, keeping the first
            // occurrence, and at most 20 results are returned.
            return ParseResults(html, normalizedQuery)
                .Where(x => !string.IsNullOrWhiteSpace(x.DownloadUrl))
                .GroupBy(x => x.DownloadUrl, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Take(20)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed to the caller rather than turned into an empty result.
            throw;
        }
        catch
        {
            // Any other failure, including a non-success HTTP status raised by
            // EnsureSuccessStatusCode, yields an empty list.
            return Array.Empty<FirmwareSearchResult>();
        }
    }

    private static List<FirmwareSearchResult> ParseResults(string html, string query)
    {
        var results = new List<FirmwareSearchResult>();
        foreach (Match match in ResultRegex.Matches(html))
        {
            var escapedUrl = match.Groups["url"].Value;
            var url = Regex.Unescape(escapedUrl).Replace(@"\/", "/").Trim();
            // Hits whose URL does not parse as an absolute URI are skipped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                continue;

            var host = uri.Host.ToLowerInvariant();
            if (!IsDomainOrSubdomain(host, "oppofirmware.com") && !IsDomainOrSubdomain(host, "firmwarefile.com"))
                continue;

            var rawTitle = UnescapeJs(match.Groups["title"].Value);
            var rawDescription = UnescapeJs(match.Groups["description"].Value);
            if (!MatchesQuery(rawTitle, rawDescription, query))
                continue;

            results.Add(new FirmwareSearchResult
            {
                Brand = "Oppo",
                Model = ExtractModel(rawTitle, query),
                Codename = ExtractCodename(url, rawTitle),
                Region = "Unknown",
                Version = ExtractVersion(rawTitle, rawDescription),
                AndroidVersion = ExtractAndroidVersion(rawDescription),
                RomType = "Firmware Package",
                FileSize = string.Empty,
                ReleaseDate = TryParseDate(match.Groups["pageAge"].Value),
                DownloadUrl = url,
                SourceName = IsDomainOrSubdomain(host, "oppofirmware.com") ? "Oppo Public Source" : "FirmwareFile",
                FileName = BuildFileName(rawTitle, query)
            });
        }
        return results;
    }

    private static bool IsDomainOrSubdomain(string host, string domain) =>
        string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    private static string NormalizeQuery(string query) =>
        Regex.Replace(query ?? string.Empty, @"\s+", " ").Trim();

    private static bool MatchesQuery(string title, string description, string query)
    {
        var haystack = $"{title} {description}".ToLowerInvariant();
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each query word must appear as a case-insensitive substring somewhere in title plus
        // description; for the query "a78 5g", both "a78" and "5g" must be present.
        return tokens.Length == 0 || tokens.All(token => haystack.Contains(token.ToLowerInvariant()));
    }

    private static string ExtractModel(string title, string query)
    {
        // "Download A78 Stock ROM Firmware" loses the three phrases and is trimmed to "A78"; if
        // nothing is left, the query is used instead.
        var cleaned = title.Replace("Download", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Stock ROM", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Firmware", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '-', '|');
        return string.IsNullOrWhiteSpace(cleaned) ? query : cleaned;
    }

    private static string ExtractCodename(string url, string title)
    {
        // The URL is searched before the title, so a code in the URL wins; "cph2565" comes back as
        // "CPH2565".
        var match = Regex.Match(url + " " + title, @"\b(CPH[0-9]{3,4}|P[A-Z0-9]{3,})\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    private static string ExtractVersion(string title, string description)
    {
        // The match that starts earliest in title plus description wins, whichever alternative it
        // is; with no match, the result is "Unknown".
        var match = Regex.Match(title + " " + description, @"\bA\.[0-9]{2,3}\b|\bEX_[A-Z0-9_]+\b|\bAndroid\s*[0-9]+\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.Trim() : "Unknown";
    }

    private static string ExtractAndroidVersion(string description)
    {
        var match = Regex.Match(description ?? string.Empty, @"Android\s*(?<android>[0-9]+)", RegexOptions.IgnoreCase);
        return match.Success ? $"Android {match.Groups["android"].Value}" : string.Empty;
    }

    private static DateTimeOffset? TryParseDate(string value)
    {
        // An empty or unparseable page_age gives null, and a date without an offset is taken as
        // UTC.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string BuildFileName(string title, string query)
    {
        // Each run of non-alphanumeric characters becomes one underscore; "A78 5G (CPH2565)" gives
        // "A78_5G_CPH2565.zip".
        var safe = Regex.Replace(string.IsNullOrWhiteSpace(title) ? query : title, @"[^A-Za-z0-9]+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "oppo_firmware.zip" : $"{safe}.zip";
    }

    private static string UnescapeJs(string value) =>
        Regex.Unescape(value ?? string.Empty).Replace(@"\/", "/").Trim();
}
