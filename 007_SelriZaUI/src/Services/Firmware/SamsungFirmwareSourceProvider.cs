/*
 * Finds firmware download pages for one brand by running a site-restricted web search and scraping
 * the result entries embedded in the returned page. SearchAsync reduces the free-text query to an
 * SM- model code and an optional region through ParseQuery and NormalizeModel, then sends the
 * search. It hands the page to ParseResults, which matches entries with ResultRegex, drops those
 * for other models or regions, and builds a FirmwareSearchResult from the URL path, title and
 * description. Results are then deduplicated by URL and sorted newest first. The regexes and the
 * HttpClient are static and shared by every instance.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

public class SamsungFirmwareSourceProvider : IFirmwareSourceProvider
{
    /// <summary>
    /// Expression-bodied, so the settings lookup runs again on every search instead of being
    /// cached.
    /// </summary>
    private static string BraveSearchBaseUrl => FirmwareSourceSettings.Resolve("SearchBaseUrl", "https://search.brave.com/search");

    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// Matches one entry of the form url:"…/MODEL/REGION/VERSION",full_title:"…",description:"…"
    /// with an optional page_age; model, region and version come from the URL path, and title and
    /// description may hold backslash escapes.
    /// </summary>
    private static readonly Regex ResultRegex = new(
        "url:\"(?<url>https://samfw\\.com/firmware/(?<model>SM-[A-Z0-9]+)/(?<region>[A-Z0-9]+)/(?<version>[A-Z0-9]+))\",full_title:\"(?<title>(?:\\\\.|[^\"])*)\",description:\"(?<description>(?:\\\\.|[^\"])*)\"(?:,page_age:\"(?<pageAge>[^\"]+)\")?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// For a title like "Download Phone X1 SM-A546B (XEU) V1 in Samfw" the lazy friendly group
    /// captures "Phone X1".
    /// </summary>
    private static readonly Regex TitleModelRegex = new(
        "^Download\\s+(?<friendly>.+?)\\s+(?<model>SM-[A-Z0-9]+)\\s+\\((?<region>[A-Z0-9]+)\\)\\s+(?<version>[A-Z0-9]+)\\s+in\\s+Samfw",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex AndroidRegex = new(
        "Android\\s*(?<android>\\d+)|OS(?<os>\\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string Name => "Samsung Firmware Source";

    public IReadOnlyList<string> SupportedBrands { get; } =
    [
        "Samsung"
    ];

    public async Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(
        string brand,
        string query,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            return [];

        // Brand comparison ignores case; any other brand gets an empty list, not an error.
        if (!SupportedBrands.Any(x => string.Equals(x, brand, StringComparison.OrdinalIgnoreCase)))
            return [];

        try
        {
            var parsedQuery = ParseQuery(query);
            // A query with no recognizable model code, such as "new phone", searches nothing.
            if (string.IsNullOrWhiteSpace(parsedQuery.Model))
                return [];

            // For "a546b xeu" the search text becomes the site filter plus "SM-A546B XEU".
            var braveQuery = "site:samfw.com/firmware/ " + parsedQuery.Model;
            if (!string.IsNullOrWhiteSpace(parsedQuery.Region))
                braveQuery += " " + parsedQuery.Region;

            var url = BraveSearchBaseUrl + "?source=web&q=" + Uri.EscapeDataString(braveQuery);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            // Deduplicates by URL ignoring case, keeping the first entry, then sorts newest first;
            // null dates compare below any date, so undated entries come last, and ties are
            // ordered by region.
            return ParseResults(html, parsedQuery)
                .Where(x => !string.IsNullOrWhiteSpace(x.DownloadUrl))
                .GroupBy(x => x.DownloadUrl, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .OrderByDescending(x => x.ReleaseDate)
                .ThenBy(x => x.Region)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Cancellation, including HttpClient timeouts, is rethrown above; every other failure,
            // such as a non-success status from EnsureSuccessStatusCode, reaches the caller as one
            // InvalidOperationException.
            throw new InvalidOperationException("Samsung firmware kaynagina ulasilamadi.");
        }
    }

    private static List<FirmwareSearchResult> ParseResults(string html, ParsedSamsungQuery parsedQuery)
    {
        var results = new List<FirmwareSearchResult>();

        foreach (Match match in ResultRegex.Matches(html))
        {
            var model = match.Groups["model"].Value.ToUpperInvariant();
            // Only entries whose URL model equals the parsed model, ignoring case, are kept; with
            // no region in the query every region passes the next check.
            if (!string.Equals(model, parsedQuery.Model, StringComparison.OrdinalIgnoreCase))
                continue;

            var region = match.Groups["region"].Value.ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(parsedQuery.Region) &&
                !string.Equals(region, parsedQuery.Region, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var version = match.Groups["version"].Value.ToUpperInvariant();
            var title = UnescapeJs(match.Groups["title"].Value);
            var description = UnescapeJs(match.Groups["description"].Value);
            var url = match.Groups["url"].Value;

            if (string.IsNullOrWhiteSpace(url))
                continue;

            var friendlyModel = ParseFriendlyModel(title, model);
            var androidVersion = ParseAndroidVersion(description);

            results.Add(new FirmwareSearchResult
            {
                Brand = "Samsung",
                Model = friendlyModel,
                Codename = string.Empty,
                Region = region,
                Version = version,
                AndroidVersion = androidVersion,
                RomType = "Samsung Firmware",
                FileSize = string.Empty,
                ReleaseDate = TryParseDate(match.Groups["pageAge"].Value),
                DownloadUrl = url,
                SourceName = "SamFW",
                FileName = BuildFileName(model, region, version)
            });
        }

        return results;
    }

    private static ParsedSamsungQuery ParseQuery(string query)
    {
        var tokens = (query ?? string.Empty)
            .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .ToList();

        // Region is the first token of exactly three letters or digits, uppercased, so "xeu" gives
        // "XEU".
        var region = tokens
            .Select(x => x.ToUpperInvariant())
            .FirstOrDefault(IsLikelyRegionToken);

        // The model token is a full SM- code or a bare code of one letter followed by three or
        // more digits; if none fits, the whole query goes to NormalizeModel, which may still find
        // a code inside it.
        var model = NormalizeModel(tokens.FirstOrDefault(x =>
            Regex.IsMatch(x, @"^SM-[A-Z0-9]+$", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(x, @"^[A-Z][0-9]{3,}[A-Z0-9]*$", RegexOptions.IgnoreCase)) ?? query);

        return new ParsedSamsungQuery
        {
            Model = model,
            Region = region ?? string.Empty
        };
    }

    /// <summary>
    /// Example: "a546b" has no SM- code, so the short pattern matches and "SM-A546B" is returned;
    /// text with neither form gives an empty string.
    /// </summary>
    private static string NormalizeModel(string value)
    {
        var cleaned = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (cleaned.Length == 0)
            return string.Empty;

        var smModel = Regex.Match(cleaned, @"SM-[A-Z0-9]+", RegexOptions.IgnoreCase);
        if (smModel.Success)
            return smModel.Value.ToUpperInvariant();

        var shortModel = Regex.Match(cleaned, @"\b([A-Z][0-9]{3,}[A-Z0-9]*)\b", RegexOptions.IgnoreCase);
        if (shortModel.Success)
            return "SM-" + shortModel.Groups[1].Value.ToUpperInvariant();

        return string.Empty;
    }

    private static bool IsLikelyRegionToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        return Regex.IsMatch(token, @"^[A-Z0-9]{3}$", RegexOptions.IgnoreCase);
    }

    private static string ParseFriendlyModel(string title, string fallbackModel)
    {
        var match = TitleModelRegex.Match(title);
        // Titles without the expected shape fall back to the uppercase model code.
        if (!match.Success)
            return fallbackModel;

        return match.Groups["friendly"].Value.Trim();
    }

    private static string ParseAndroidVersion(string description)
    {
        var match = AndroidRegex.Match(description ?? string.Empty);
        if (!match.Success)
            return string.Empty;

        // "OS13" leaves the android group unmatched, so "13" is read from the os group and
        // returned as "Android 13".
        var version = match.Groups["android"].Success
            ? match.Groups["android"].Value
            : match.Groups["os"].Value;

        return !string.IsNullOrWhiteSpace(version) ? $"Android {version}" : string.Empty;
    }

    private static DateTimeOffset? TryParseDate(string value)
    {
        // A missing page_age group is an empty string, which fails to parse and gives null; text
        // without an offset is taken as UTC.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string BuildFileName(string model, string region, string version)
    {
        // Example: SM-A546B, XEU and V1 give "SM-A546B_XEU_V1.zip".
        return $"{model}_{region}_{version}.zip";
    }

    private static string UnescapeJs(string value)
    {
        // Regex.Unescape turns escapes such as \" into plain characters before the result is
        // trimmed.
        return Regex.Unescape(value ?? string.Empty)
            .Replace("\\/", "/")
            .Trim();
    }

    /// <summary>
    /// Model is an uppercase SM- code or empty; an empty Region means no region filter.
    /// </summary>
    private sealed class ParsedSamsungQuery
    {
        public string Model { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
    }
}
