/*
 * Searches for firmware packages of one brand by running a site-limited web query against a
 * configurable search endpoint and parsing result records out of the returned HTML. SearchAsync
 * rejects blank queries and unsupported brands, sends one GET request, and passes the page with
 * the normalized query to ParseResults. ParseResults filters hits by host and by query words, then
 * maps each hit to a FirmwareSearchResult through static extraction helpers. Failures other than
 * cancellation end in an empty list.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

public class RealmeFirmwareSourceProvider : IFirmwareSourceProvider
{
    /// <summary>
    /// A single static client serves all searches from all instances of this provider.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Reads url, full_title, description and an optional page_age from each embedded result
    /// object; backslash-escaped characters inside quotes are captured as-is and unescaped in
    /// ParseResults.
    /// </summary>
    private static readonly Regex ResultRegex = new(
        @"url:""(?<url>https?://[^""]+)"",full_title:""(?<title>(?:\\.|[^""])*)"",description:""(?<description>(?:\\.|[^""])*)""(?:,page_age:""(?<pageAge>[^""]+)"")?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Resolved anew on every access, so the setting can change between searches.
    /// </summary>
    private static string BraveSearchBaseUrl => FirmwareSourceSettings.Resolve("SearchBaseUrl", "https://search.brave.com/search");

    public string Name => "realme Firmware Source";
    public IReadOnlyList<string> SupportedBrands { get; } = ["realme", "Realme"];

    public async Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(string brand, string query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            return Array.Empty<FirmwareSearchResult>();

        // The brand is compared ignoring case; a mismatch returns an empty list and sends no
        // request.
        if (!SupportedBrands.Any(x => string.Equals(x, brand, StringComparison.OrdinalIgnoreCase)))
            return Array.Empty<FirmwareSearchResult>();

        try
        {
            var normalizedQuery = NormalizeQuery(query);
            // The query is normalized before use, so the text sent to the search and the words
            // matched in ParseResults are the same.
            var searchQuery = $"site:realmefirmware.com OR site:firmwarefile.com realme {normalizedQuery} firmware";
            var url = $"{BraveSearchBaseUrl}?source=web&q={Uri.EscapeDataString(searchQuery)}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            // Results with blank URLs are removed, repeats of a URL (compared ignoring case) keep
            // only the first, and the list is capped at 20.
            return ParseResults(html, normalizedQuery)
                .Where(x => !string.IsNullOrWhiteSpace(x.DownloadUrl))
                .GroupBy(x => x.DownloadUrl, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .Take(20)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that a caller's cancellation still surfaces as cancellation.
            throw;
        }
        catch
        {
            // Network errors, non-success status codes and parsing errors all come back as no
            // results.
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
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                continue;

            var host = uri.Host.ToLowerInvariant();
            // Only the two accepted hosts, or their subdomains, are kept.
            if (!IsDomainOrSubdomain(host, "realmefirmware.com") && !IsDomainOrSubdomain(host, "firmwarefile.com"))
                continue;

            var rawTitle = UnescapeJs(match.Groups["title"].Value);
            var rawDescription = UnescapeJs(match.Groups["description"].Value);
            // Hits lacking any query word in their title or description are dropped.
            if (!MatchesQuery(rawTitle, rawDescription, query))
                continue;

            results.Add(new FirmwareSearchResult
            {
                Brand = "realme",
                Model = ExtractModel(rawTitle, query),
                Codename = ExtractCodename(url, rawTitle),
                Region = "Unknown",
                Version = ExtractVersion(rawTitle, rawDescription),
                AndroidVersion = ExtractAndroidVersion(rawDescription),
                RomType = "Firmware Package",
                FileSize = string.Empty,
                ReleaseDate = TryParseDate(match.Groups["pageAge"].Value),
                DownloadUrl = url,
                SourceName = IsDomainOrSubdomain(host, "realmefirmware.com") ? "realme Public Source" : "FirmwareFile",
                FileName = BuildFileName(rawTitle, query)
            });
        }
        return results;
    }

    /// <summary>
    /// "fw." plus the domain matches, while a host that shares only a trailing run of letters with
    /// no dot before it does not.
    /// </summary>
    private static bool IsDomainOrSubdomain(string host, string domain) =>
        string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    private static string NormalizeQuery(string query) =>
        Regex.Replace(query ?? string.Empty, @"\s+", " ").Trim();

    private static bool MatchesQuery(string title, string description, string query)
    {
        var haystack = $"{title} {description}".ToLowerInvariant();
        var tokens = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word of the query must occur, ignoring case, in the combined title and
        // description; a token like "5g" also matches inside "15g".
        return tokens.Length == 0 || tokens.All(token => haystack.Contains(token.ToLowerInvariant()));
    }

    private static string ExtractModel(string title, string query)
    {
        // Strips the words Download, Stock ROM and Firmware in any case and trims spaces, dashes
        // and bars; an empty remainder falls back to the query.
        var cleaned = title.Replace("Download", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Stock ROM", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Firmware", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim(' ', '-', '|');
        return string.IsNullOrWhiteSpace(cleaned) ? query : cleaned;
    }

    private static string ExtractCodename(string url, string title)
    {
        // The URL is searched ahead of the title and the code is upper-cased, so "rmx3771" becomes
        // "RMX3771".
        var match = Regex.Match(url + " " + title, @"\b(RMX[0-9]{3,4}|RMX[0-9]{3,4}[A-Z]?)\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : string.Empty;
    }

    private static string ExtractVersion(string title, string description)
    {
        // Whichever alternative matches first in title plus description is used; "RMX3771_11_C.05"
        // is taken whole because dots, underscores and dashes may follow the digits.
        var match = Regex.Match(title + " " + description, @"\bRMX[0-9]{3,4}[A-Z0-9._-]*\b|\bAndroid\s*[0-9]+\b|\bUI\s*[0-9.]+\b", RegexOptions.IgnoreCase);
        return match.Success ? match.Value.Trim() : "Unknown";
    }

    private static string ExtractAndroidVersion(string description)
    {
        // Only the description is searched; "android14" gives "Android 14", and no match gives an
        // empty string.
        var match = Regex.Match(description ?? string.Empty, @"Android\s*(?<android>[0-9]+)", RegexOptions.IgnoreCase);
        return match.Success ? $"Android {match.Groups["android"].Value}" : string.Empty;
    }

    private static DateTimeOffset? TryParseDate(string value)
    {
        // A missing page_age gives null; offset-less dates are read as UTC.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string BuildFileName(string title, string query)
    {
        // Falls back to the query when the title is blank; runs of other characters become single
        // underscores and edge underscores are trimmed.
        var safe = Regex.Replace(string.IsNullOrWhiteSpace(title) ? query : title, @"[^A-Za-z0-9]+", "_").Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "realme_firmware.zip" : $"{safe}.zip";
    }

    /// <summary>
    /// Decodes regex-style escapes such as \" and trims surrounding whitespace.
    /// </summary>
    private static string UnescapeJs(string value) =>
        Regex.Unescape(value ?? string.Empty).Replace(@"\/", "/").Trim();
}
