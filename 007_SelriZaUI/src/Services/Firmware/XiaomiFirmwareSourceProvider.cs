/*
 * Searches two firmware web sources for a brand and device query and turns their JSON and HTML
 * into FirmwareSearchResult lists. SearchAsync tries the primary source (MiFirmBaseUrl) first: a
 * JSON suggestion lookup, then one model page per matching codename, whose rows borrow direct
 * links from the fallback source's results. If that path yields nothing or throws, the fallback
 * source (MiuiRomBaseUrl) is searched alone by paging its phone archive, parsing device pages and
 * resolving indirect load links to direct URLs. All parsing is regex-based, and every instance
 * shares one static HttpClient and one locked cache of resolved load links.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services.Firmware;

public class XiaomiFirmwareSourceProvider : IFirmwareSourceProvider
{
    /// <summary>
    /// Base URLs are read through FirmwareSourceSettings on each access, with the literal as the
    /// default, so a configured override is picked up without rebuilding the provider.
    /// </summary>
    private static string MiFirmBaseUrl => FirmwareSourceSettings.Resolve("MiFirmBaseUrl", "https://mifirm.net");
    private static string MiuiRomBaseUrl => FirmwareSourceSettings.Resolve("MiuiRomBaseUrl", "https://miuirom.org");
    /// <summary>
    /// Upper bound on archive listing pages fetched while looking for device candidates, so a query
    /// that matches nothing stops after 12 requests.
    /// </summary>
    private const int MaxArchivePages = 12;
    /// <summary>
    /// Caps both the primary suggestions that are followed and the fallback device candidates
    /// collected, which bounds how many model or device pages are fetched for one search.
    /// </summary>
    private const int MaxDeviceCandidates = 8;

    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Maps an indirect load URL to the direct URL found for it, or to an empty string when the
    /// page had none. It is static and shared across calls, so every read and write takes a lock on
    /// the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, string> DownloadUrlCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches one device card on the archive listing: the device page URL, its title text and the
    /// bracketed codename in the card's meta line.
    /// </summary>
    private static readonly Regex DeviceCardRegex = new(
        "<div class=\"post-card__title\" itemprop=\"name\"><span itemprop=\"headline\"><a href=\"(?<url>https://miuirom\\.org/phones/[^\"]+)\">(?<title>[^<]+)</a></span></div><div class=\"post-card__meta\">\\[\\s*(?<codename>[^\\]]+?)\\s*\\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Captures one region section: its h2 id, heading text and everything up to the next region h2
    /// or the end of the input, so each ROM block is attributed to the region heading above it.
    /// </summary>
    private static readonly Regex RegionSectionRegex = new(
        "<h2 id=['\"](?<regionId>[^'\"]+)['\"] class=['\"]flag['\"]>(?<heading>[^<]+)</h2>(?<body>.*?)(?=<h2 id=['\"][^'\"]+['\"] class=['\"]flag['\"]>|$)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// One ROM block inside a region: the h3 text gives the ROM type and the following dl holds its
    /// key/value rows and encoded link.
    /// </summary>
    private static readonly Regex RomBlockRegex = new(
        "<h3 class=['\"]h3_roms['\"]>(?<romType>[^<]+)</h3><dl class=['\"]roms['\"]>(?<body>.*?)</dl>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private static readonly Regex KeyValueRegex = new(
        "<dt>\\s*(?<key>[^<]+)\\s*</dt>\\s*<dd>\\s*(?<value>.*?)\\s*</dd>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Captures a base64 value from a data-href attribute; it is used both on device pages and on
    /// load pages, where several links can appear.
    /// </summary>
    private static readonly Regex HrefDataRegex = new(
        "data-href=\"(?<encoded>[^\"]+)\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex TitleRegex = new(
        "<title>(?<title>[^<]+)</title>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex CodenameRegex = new(
        "codename\\s*<span>(?<codename>[^<]+)</span>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex HtmlRegex = new("<.*?>", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Lazy body ends at the first closing div pair, so a tab pane's heading and rows must sit
    /// inside that span to be seen.
    /// </summary>
    private static readonly Regex MiFirmSectionRegex = new(
        "<div class=\"tab-pane[^>]*\" id=\"(?<tabId>[^\"]+)\">(?<body>.*?)</div>\\s*</div>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Heading of a tab pane: model text followed by three badges, read here as ROM type, channel
    /// and region in that order.
    /// </summary>
    private static readonly Regex MiFirmHeadingRegex = new(
        "<h4>(?<model>.*?)<span class=\"badge [^\"]+\">(?<romBadge>[^<]+)</span>\\s*<span class=\"badge [^\"]+\">(?<channelBadge>[^<]+)</span>\\s*<span class=\"badge [^\"]+\">(?<regionBadge>[^<]+)</span></h4>",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// One table row: version, Android version, size, date, one skipped column, then a link to a
    /// numeric download page. Rows without such a link do not match at all.
    /// </summary>
    private static readonly Regex MiFirmRowRegex = new(
        "<tr class=\"[^\"]*\">\\s*<td>\\s*(?<version>[^<]+?)\\s*</td>\\s*<td>(?<android>[^<]*)</td>\\s*<td>(?<size>[^<]*)</td>\\s*<td>(?<date>[^<]*)</td>\\s*<td>[^<]*</td>\\s*<td>\\s*<a[^>]*href=\"\\s*(?<downloadPage>https://mifirm\\.net/download/\\d+)\"",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private sealed class DeviceCandidate
    {
        public string Url { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Codename { get; set; } = string.Empty;
    }

    private sealed class MiFirmSuggestion
    {
        public string Codename { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }

    public string Name => "Xiaomi Firmware Source";
    public IReadOnlyList<string> SupportedBrands { get; } = ["Xiaomi", "Redmi", "POCO"];

    /// <summary>
    /// Returns an empty list for a blank query or a brand outside SupportedBrands, so neither
    /// source is contacted in those cases.
    /// </summary>
    public async Task<IReadOnlyList<FirmwareSearchResult>> SearchAsync(string brand, string query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(query))
            return [];

        if (!SupportedBrands.Any(x => string.Equals(x, brand, StringComparison.OrdinalIgnoreCase)))
            return [];

        try
        {
            IReadOnlyList<FirmwareSearchResult> primaryResults;
            // A failure in the primary path is turned into an empty result unless the caller
            // cancelled, so the fallback search still runs.
            try
            {
                primaryResults = await SearchMiFirmPrimaryAsync(brand, query, cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                primaryResults = [];
            }
            // Fallback is searched only when the primary path produced no rows.
            return primaryResults.Count > 0
                ? primaryResults
                : await SearchMiuiRomFallbackAsync(brand, query, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            throw new InvalidOperationException("Xiaomi firmware kaynagina ulasilamadi.");
        }
    }

    /// <summary>
    /// Looks up suggestions, keeps those whose display name fits the brand and whose name plus
    /// codename fits the query, then parses each model page. Each model page row is paired with a
    /// fallback result when one describes the same firmware, to supply a direct DownloadUrl and
    /// FileName.
    /// </summary>
    private async Task<IReadOnlyList<FirmwareSearchResult>> SearchMiFirmPrimaryAsync(string brand, string query, CancellationToken cancellationToken)
    {
        var suggestions = await SearchMiFirmSuggestionsAsync(query, cancellationToken);
        if (suggestions.Count == 0)
            return [];

        var filteredSuggestions = suggestions
            .Where(x => BrandMatches(x.DisplayName, brand))
            .Where(x => QueryMatches(Normalize(query), Normalize(x.DisplayName + " " + x.Codename)))
            .Take(MaxDeviceCandidates)
            .ToList();

        if (filteredSuggestions.Count == 0)
            return [];

        // The fallback results are fetched once, before the model pages, and only used for
        // matching; if that fetch fails, rows simply keep an empty DownloadUrl and a built file
        // name.
        IReadOnlyList<FirmwareSearchResult> fallbackResults;
        try
        {
            fallbackResults = await SearchMiuiRomFallbackAsync(brand, query, cancellationToken);
        }
        catch
        {
            fallbackResults = [];
        }

        var miFirmResults = new List<FirmwareSearchResult>();
        foreach (var suggestion in filteredSuggestions)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var pageResults = await ParseMiFirmModelPageAsync(suggestion, fallbackResults, cancellationToken);
                miFirmResults.AddRange(pageResults);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A model page returning 404 skips that suggestion; other HTTP errors propagate
                // and make SearchAsync fall back.
                continue;
            }
        }

        // Deduplicates by DownloadUrl, else MetadataUrl, else a codename:version:region:type key,
        // keeping the first row of each group, then sorts newest first with null dates last.
        return miFirmResults
            .GroupBy(x => FirstNonEmpty(x.DownloadUrl, x.MetadataUrl, $"{x.Codename}:{x.Version}:{x.Region}:{x.RomType}"), StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderByDescending(x => x.ReleaseDate)
            .ToList();
    }

    /// <summary>
    /// Calls the suggestion endpoint and reads root "suggestions" as an array of objects whose
    /// "data" is the codename and "value" the display text. Invalid JSON throws from
    /// JsonDocument.Parse, which SearchAsync treats as a primary failure.
    /// </summary>
    private async Task<IReadOnlyList<MiFirmSuggestion>> SearchMiFirmSuggestionsAsync(string query, CancellationToken cancellationToken)
    {
        var json = await GetStringAsync($"{MiFirmBaseUrl}/ajax/model?query={Uri.EscapeDataString(query)}", cancellationToken);
        using var document = JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("suggestions", out var suggestions) || suggestions.ValueKind != JsonValueKind.Array)
            return [];

        var results = new List<MiFirmSuggestion>();
        foreach (var item in suggestions.EnumerateArray())
        {
            var codename = item.TryGetProperty("data", out var dataElement)
                ? dataElement.GetString() ?? string.Empty
                : string.Empty;
            var combinedName = item.TryGetProperty("value", out var valueElement)
                ? valueElement.GetString() ?? string.Empty
                : string.Empty;

            // Entries missing either field are skipped rather than producing a result with a blank
            // codename.
            if (string.IsNullOrWhiteSpace(codename) || string.IsNullOrWhiteSpace(combinedName))
                continue;

            results.Add(new MiFirmSuggestion
            {
                Codename = codename.Trim(),
                DisplayName = ExtractMiFirmDisplayName(combinedName)
            });
        }

        // Keeps the first suggestion per codename, compared case-insensitively.
        return results
            .GroupBy(x => x.Codename, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
    }

    /// <summary>
    /// Fetches the model page for one codename and emits one result per table row in each tab pane
    /// whose heading matches. ROM type and region come from the pane heading and apply to every row
    /// under it.
    /// </summary>
    private async Task<IReadOnlyList<FirmwareSearchResult>> ParseMiFirmModelPageAsync(MiFirmSuggestion suggestion, IReadOnlyList<FirmwareSearchResult> fallbackResults, CancellationToken cancellationToken)
    {
        var html = await GetStringAsync($"{MiFirmBaseUrl}/model/{Uri.EscapeDataString(suggestion.Codename)}.ttt", cancellationToken);
        // Model falls back to the suggestion display name when the page has no title element.
        var modelTitle = ExtractPageTitle(html, suggestion.DisplayName);
        var results = new List<FirmwareSearchResult>();

        foreach (Match sectionMatch in MiFirmSectionRegex.Matches(html))
        {
            var sectionBody = sectionMatch.Groups["body"].Value;
            var heading = MiFirmHeadingRegex.Match(sectionBody);
            if (!heading.Success)
                continue;

            var romType = NormalizeMiFirmRomType(heading.Groups["romBadge"].Value);
            var region = NormalizeRegion(heading.Groups["regionBadge"].Value, heading.Groups["regionBadge"].Value);

            foreach (Match rowMatch in MiFirmRowRegex.Matches(sectionBody))
            {
                var version = HtmlDecode(rowMatch.Groups["version"].Value).Trim();
                var android = HtmlDecode(rowMatch.Groups["android"].Value).Trim();
                var size = HtmlDecode(rowMatch.Groups["size"].Value).Trim();
                var releaseDate = TryParseDate(HtmlDecode(rowMatch.Groups["date"].Value).Trim());
                var downloadPage = rowMatch.Groups["downloadPage"].Value.Trim();
                // Row values are matched against the already-fetched fallback list; a null match
                // leaves DownloadUrl empty so that MetadataUrl (the download page) is the only
                // link.
                var fallback = FindMatchingFallbackResult(fallbackResults, suggestion.Codename, version, region, romType, releaseDate);

                results.Add(new FirmwareSearchResult
                {
                    Brand = "Xiaomi",
                    Model = modelTitle ?? string.Empty,
                    Codename = suggestion.Codename,
                    Region = region,
                    Version = version,
                    AndroidVersion = android,
                    RomType = romType,
                    FileSize = size,
                    ReleaseDate = releaseDate,
                    DownloadUrl = fallback?.DownloadUrl ?? string.Empty,
                    MetadataUrl = downloadPage,
                    SourceName = "MiFirm",
                    FileName = fallback?.FileName ?? BuildFileName(suggestion.Codename, version, romType)
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Finds up to MaxDeviceCandidates device pages, parses each, and drops rows with no
    /// DownloadUrl before keeping one row per download URL, newest first.
    /// </summary>
    private async Task<IReadOnlyList<FirmwareSearchResult>> SearchMiuiRomFallbackAsync(string brand, string query, CancellationToken cancellationToken)
    {
        var candidates = await FindMiuiRomDeviceCandidatesAsync(brand, query, cancellationToken);
        if (candidates.Count == 0)
            return [];

        var results = new List<FirmwareSearchResult>();
        foreach (var candidate in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var pageResults = await ParseMiuiRomDevicePageAsync(candidate, cancellationToken);
                results.AddRange(pageResults);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // A device page that returns 404 is skipped; other HTTP errors propagate to the
                // caller.
                continue;
            }
        }

        return results
            .Where(x => !string.IsNullOrWhiteSpace(x.DownloadUrl))
            .GroupBy(x => x.DownloadUrl, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderByDescending(x => x.ReleaseDate)
            .ToList();
    }

    /// <summary>
    /// Walks the phone archive page by page, keeping cards whose title fits the brand and whose
    /// title, codename and URL slug fit the query. Stops at a 404, at a page with no cards, after
    /// MaxArchivePages pages, or once MaxDeviceCandidates are collected.
    /// </summary>
    private async Task<List<DeviceCandidate>> FindMiuiRomDeviceCandidatesAsync(string brand, string query, CancellationToken cancellationToken)
    {
        var candidates = new List<DeviceCandidate>();
        var normalizedQuery = Normalize(query);

        var page = 1;
        while (page <= MaxArchivePages && candidates.Count < MaxDeviceCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The first archive page has no page segment; later pages use the phones/page/N form.
            var url = page == 1 ? $"{MiuiRomBaseUrl}/phones" : $"{MiuiRomBaseUrl}/phones/page/{page}";
            string html;

            try
            {
                html = await GetStringAsync(url, cancellationToken);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                break;
            }

            var matches = DeviceCardRegex.Matches(html);
            if (matches.Count == 0)
                break;

            foreach (Match match in matches)
            {
                var title = HtmlDecode(match.Groups["title"].Value);
                var codename = HtmlDecode(match.Groups["codename"].Value);
                var deviceUrl = match.Groups["url"].Value;
                // Last path segment of the device URL, added to the match text so a query can hit
                // the slug even when the title differs.
                var slug = deviceUrl.Split('/').LastOrDefault() ?? string.Empty;

                if (!BrandMatches(title, brand))
                    continue;

                var normalizedCandidate = Normalize($"{title} {codename} {slug}");
                if (!QueryMatches(normalizedQuery, normalizedCandidate))
                    continue;

                // Skips a card whose URL is already collected, compared case-insensitively, since
                // the same device can appear more than once.
                if (candidates.Any(x => string.Equals(x.Url, deviceUrl, StringComparison.OrdinalIgnoreCase)))
                    continue;

                candidates.Add(new DeviceCandidate
                {
                    Url = deviceUrl,
                    Title = title,
                    Codename = codename
                });

                // Leaves the card loop early; the while condition then ends paging too.
                if (candidates.Count >= MaxDeviceCandidates)
                    break;
            }

            page++;
        }

        return candidates;
    }

    /// <summary>
    /// Parses one device page into results per region section and ROM block. A block is kept only
    /// when its link resolves to a non-empty direct URL, which can take one extra request per
    /// block.
    /// </summary>
    private async Task<IReadOnlyList<FirmwareSearchResult>> ParseMiuiRomDevicePageAsync(DeviceCandidate candidate, CancellationToken cancellationToken)
    {
        var html = await GetStringAsync(candidate.Url, cancellationToken);
        var pageTitle = ExtractPageTitle(html, candidate.Title);
        var codename = ExtractCodename(html, candidate.Codename);
        // Split always yields at least one element, so the slug is the text after the last slash;
        // a URL ending in a slash gives an empty slug, which BuildFileName then replaces with its
        // default.
        var slug = candidate.Url.Split('/').LastOrDefault() ?? codename ?? "firmware";

        var results = new List<FirmwareSearchResult>();

        foreach (Match regionMatch in RegionSectionRegex.Matches(html))
        {
            var region = NormalizeRegion(regionMatch.Groups["regionId"].Value, regionMatch.Groups["heading"].Value);
            var sectionBody = regionMatch.Groups["body"].Value;

            foreach (Match romMatch in RomBlockRegex.Matches(sectionBody))
            {
                var romType = NormalizeRomType(romMatch.Groups["romType"].Value);
                var body = romMatch.Groups["body"].Value;

                var values = ExtractValues(body);
                var loadUrl = DecodeDownloadUrl(body);
                // The referer passed on is the device page, so the load request looks as if it
                // came from that page.
                var downloadUrl = await ResolveDownloadUrlAsync(loadUrl, candidate.Url, cancellationToken);

                if (string.IsNullOrWhiteSpace(downloadUrl))
                    continue;

                var version = GetValue(values, "Version");
                var android = GetValue(values, "Android");
                var fileSize = GetValue(values, "File size");
                var releaseDate = TryParseDate(GetValue(values, "Release date"));

                results.Add(new FirmwareSearchResult
                {
                    Brand = "Xiaomi",
                    Model = pageTitle ?? string.Empty,
                    Codename = codename,
                    Region = region,
                    Version = version,
                    AndroidVersion = android,
                    RomType = romType,
                    FileSize = fileSize,
                    ReleaseDate = releaseDate,
                    DownloadUrl = downloadUrl,
                    SourceName = "MIUIROM Fallback",
                    FileName = BuildFileName(slug, version, romType)
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Builds a case-insensitive key/value map from dt/dd pairs; the first value for a key wins.
    /// Inner tags become spaces and runs of whitespace collapse, so a value "&lt;b&gt;4.5&lt;/b&gt;
    /// GB" ends up as "4.5 GB".
    /// </summary>
    private static Dictionary<string, string> ExtractValues(string body)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in KeyValueRegex.Matches(body))
        {
            var key = HtmlDecode(match.Groups["key"].Value).Trim();
            var value = HtmlDecode(HtmlRegex.Replace(match.Groups["value"].Value, " ")).Trim();
            if (string.IsNullOrWhiteSpace(key) || result.ContainsKey(key))
                continue;

            result[key] = Regex.Replace(value, @"\s+", " ").Trim();
        }

        return result;
    }

    /// <summary>
    /// Reads the first data-href in the block, HTML-decodes it and base64-decodes it as UTF-8. Any
    /// decoding failure yields an empty string, which later makes the block be skipped.
    /// </summary>
    private static string DecodeDownloadUrl(string body)
    {
        var match = HrefDataRegex.Match(body);
        if (!match.Success)
            return string.Empty;

        try
        {
            var encoded = WebUtility.HtmlDecode(match.Groups["encoded"].Value);
            var bytes = Convert.FromBase64String(encoded);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds a download file name from slug, version and ROM type, replacing spaces with hyphens.
    /// Example: slug "redmi note 12", version "V14.0.1", "Fastboot ROM" gives
    /// "redmi-note-12_V14.0.1_fastboot.tgz"; any other type gets ".zip".
    /// </summary>
    private static string BuildFileName(string slug, string version, string romType)
    {
        var safeSlug = string.IsNullOrWhiteSpace(slug) ? "xiaomi_firmware" : slug.Replace(' ', '-');
        var safeVersion = string.IsNullOrWhiteSpace(version) ? "unknown" : version.Replace(' ', '-');
        var safeType = romType switch
        {
            "Fastboot ROM" => "fastboot",
            "Recovery ROM" => "recovery",
            "OTA" => "ota",
            _ => "firmware"
        };

        var extension = romType == "Fastboot ROM" ? ".tgz" : ".zip";
        return $"{safeSlug}_{safeVersion}_{safeType}{extension}";
    }

    /// <summary>
    /// Searches the id and heading together for region keywords, first hit wins, so text naming
    /// both "global" and "china" yields "Global". Anything without a known keyword becomes
    /// "Unknown".
    /// </summary>
    private static string NormalizeRegion(string regionId, string heading)
    {
        var source = (regionId + " " + heading).ToLowerInvariant();
        if (source.Contains("global")) return "Global";
        if (source.Contains("eea") || source.Contains("europe")) return "EEA";
        if (source.Contains("turkey")) return "Turkey";
        if (source.Contains("indonesia") || source.Contains("indo")) return "Indonesia";
        if (source.Contains("india")) return "India";
        if (source.Contains("china")) return "China";
        if (source.Contains("russia") || source.Contains("russian")) return "Russia";
        return "Unknown";
    }

    /// <summary>
    /// Substring checks on the decoded, lowercased heading, tried in order fastboot, recovery, ota.
    /// </summary>
    private static string NormalizeRomType(string value)
    {
        var normalized = HtmlDecode(value).Trim().ToLowerInvariant();
        if (normalized.Contains("fastboot")) return "Fastboot ROM";
        if (normalized.Contains("recovery")) return "Recovery ROM";
        if (normalized.Contains("ota")) return "OTA";
        return "Unknown";
    }

    /// <summary>
    /// Exact match on the badge text, unlike NormalizeRomType; a "zip" badge is treated as a
    /// Recovery ROM.
    /// </summary>
    private static string NormalizeMiFirmRomType(string value)
    {
        var normalized = HtmlDecode(value).Trim().ToLowerInvariant();
        return normalized switch
        {
            "fastboot" => "Fastboot ROM",
            "zip" => "Recovery ROM",
            "ota" => "OTA",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// AssumeUniversal treats text without an offset as UTC; unparseable or empty text yields null,
    /// which sorts after dated rows in the descending orders above.
    /// </summary>
    private static DateTimeOffset? TryParseDate(string value)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Returns the decoded title cut before " ROM Download" and then before " Firmware ROM TWRP",
    /// if present past position zero. Example: "Redmi Note 12 ROM Download - Site" gives "Redmi
    /// Note 12".
    /// </summary>
    private static string? ExtractPageTitle(string html, string fallback)
    {
        var match = TitleRegex.Match(html);
        if (!match.Success)
            return fallback;

        var title = HtmlDecode(match.Groups["title"].Value);
        var suffixIndex = title.IndexOf(" ROM Download", StringComparison.OrdinalIgnoreCase);
        if (suffixIndex > 0)
            title = title[..suffixIndex];

        suffixIndex = title.IndexOf(" Firmware ROM TWRP", StringComparison.OrdinalIgnoreCase);
        if (suffixIndex > 0)
            title = title[..suffixIndex];

        return title.Trim();
    }

    private static string? ExtractCodename(string html, string fallback)
    {
        var match = CodenameRegex.Match(html);
        return match.Success ? HtmlDecode(match.Groups["codename"].Value).Trim() : fallback;
    }

    /// <summary>
    /// True when the whole normalized query occurs in the candidate, or when every query word
    /// occurs somewhere in it. Example: "note 12 redmi" matches "redmi note 12 pro" by words. Words
    /// match as substrings, so "12" also matches "120".
    /// </summary>
    private static bool QueryMatches(string normalizedQuery, string normalizedCandidate)
    {
        if (string.IsNullOrWhiteSpace(normalizedQuery) || string.IsNullOrWhiteSpace(normalizedCandidate))
            return false;

        if (normalizedCandidate.Contains(normalizedQuery, StringComparison.Ordinal))
            return true;

        var tokens = normalizedQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length > 0 && tokens.All(token => normalizedCandidate.Contains(token, StringComparison.Ordinal));
    }

    /// <summary>
    /// "Xiaomi" accepts titles naming any of the three brands or starting with "mi "; "Redmi" and
    /// "POCO" need their own name in the title; any other brand matches nothing.
    /// </summary>
    private static bool BrandMatches(string title, string selectedBrand)
    {
        var normalizedTitle = title.ToLowerInvariant();
        return selectedBrand.ToLowerInvariant() switch
        {
            "xiaomi" => normalizedTitle.Contains("xiaomi") || normalizedTitle.StartsWith("mi ", StringComparison.OrdinalIgnoreCase) || normalizedTitle.Contains("redmi") || normalizedTitle.Contains("poco"),
            "redmi" => normalizedTitle.Contains("redmi"),
            "poco" => normalizedTitle.Contains("poco"),
            _ => false
        };
    }

    /// <summary>
    /// Lowercases and turns every run of non-alphanumeric characters into one space. Example:
    /// "Redmi Note 12 (Pro+)" becomes "redmi note 12 pro".
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", " ").Trim();
    }

    /// <summary>
    /// Removes every non-alphanumeric character so codenames compare regardless of separators;
    /// "ab_cd" and "AB-CD" both become "abcd".
    /// </summary>
    private static string NormalizeCodeName(string value)
        => Regex.Replace(value ?? string.Empty, @"[^a-z0-9]+", string.Empty, RegexOptions.IgnoreCase).ToLowerInvariant();

    private static string GetValue(IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : string.Empty;

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    private static string HtmlDecode(string value)
        => WebUtility.HtmlDecode(value ?? string.Empty);

    /// <summary>
    /// Drops everything up to and including the first ']' in the suggestion text, so "[code] Model
    /// Name" becomes "Model Name". If nothing follows the bracket, or there is none, the whole
    /// decoded text is kept.
    /// </summary>
    private static string ExtractMiFirmDisplayName(string value)
    {
        var normalized = HtmlDecode(value).Trim();
        var separatorIndex = normalized.IndexOf(']');
        return separatorIndex >= 0 && separatorIndex + 1 < normalized.Length
            ? normalized[(separatorIndex + 1)..].Trim()
            : normalized;
    }

    /// <summary>
    /// Non-empty links that are not load pages are returned as is. Load pages are fetched once and
    /// the direct URL is read from their data-href values: decoded, filtered to allowed hosts,
    /// deduplicated and ranked by GetOfficialUrlPriority.
    /// </summary>
    private static async Task<string> ResolveDownloadUrlAsync(string loadUrl, string refererPage, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(loadUrl))
            return string.Empty;

        if (!loadUrl.Contains("/load?", StringComparison.OrdinalIgnoreCase))
            return loadUrl;

        // Cache hits include stored empty strings, so a load page that had no allowed link is not
        // requested again. Failed requests are not cached and return empty.
        lock (DownloadUrlCache)
        {
            if (DownloadUrlCache.TryGetValue(loadUrl, out var cached))
                return cached;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, loadUrl);
            request.Headers.Referrer = new Uri(refererPage);
            request.Headers.UserAgent.ParseAdd("Mozilla/5.0");

            using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            // Values that fail to decode become empty strings and are then dropped by the host
            // filter.
            var chosenUrl = HrefDataRegex.Matches(body)
                .Select(x => DecodeEmbeddedUrl(x.Groups["encoded"].Value))
                .Where(IsOfficialFirmwareUrl)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(GetOfficialUrlPriority)
                .FirstOrDefault();

            var resolved = string.IsNullOrWhiteSpace(chosenUrl) ? string.Empty : chosenUrl;
            lock (DownloadUrlCache)
            {
                DownloadUrlCache[loadUrl] = resolved;
            }

            return resolved;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string DecodeEmbeddedUrl(string encoded)
    {
        try
        {
            var bytes = Convert.FromBase64String(WebUtility.HtmlDecode(encoded));
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Accepts only absolute http or https URLs whose host equals, or is a subdomain of, one of the
    /// listed domains.
    /// </summary>
    private static bool IsOfficialFirmwareUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        var host = uri.Host.ToLowerInvariant();
        return HostMatches(host, "miui.com")
            || HostMatches(host, "bigota.d.miui.com")
            || HostMatches(host, "hugeota.d.miui.com")
            || HostMatches(host, "cdnorg.d.miui.com")
            || HostMatches(host, "aliyuncs.com");
    }

    /// <summary>
    /// Subdomain matching requires a dot before the domain, so a host merely ending in the same
    /// letters is not accepted.
    /// </summary>
    private static bool HostMatches(string host, string domain)
        => string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lower is preferred. Checks run from the most specific host to the broadest because the broad
    /// domain also matches its subdomains. A host under the broad domain but no listed subdomain
    /// gets 4. Callers pass only URLs that passed IsOfficialFirmwareUrl, so new Uri does not throw.
    /// </summary>
    private static int GetOfficialUrlPriority(string url)
    {
        var host = new Uri(url).Host.ToLowerInvariant();
        if (HostMatches(host, "hugeota.d.miui.com")) return 0;
        if (HostMatches(host, "bigota.d.miui.com")) return 1;
        if (HostMatches(host, "cdnorg.d.miui.com")) return 2;
        if (HostMatches(host, "aliyuncs.com")) return 3;
        if (HostMatches(host, "miui.com")) return 4;
        return 10;
    }

    /// <summary>
    /// EnsureSuccessStatusCode raises HttpRequestException carrying the status code, which callers
    /// filter on for 404.
    /// </summary>
    private static async Task<string> GetStringAsync(string url, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Looks first for a fallback row with the same normalized codename, version, region and ROM
    /// type. Otherwise it takes rows sharing codename, region and type, and prefers one with the
    /// same UTC calendar day, then one whose version looks equivalent; null if none fits.
    /// </summary>
    private static FirmwareSearchResult? FindMatchingFallbackResult(
        IReadOnlyList<FirmwareSearchResult> fallbackResults,
        string codename,
        string version,
        string region,
        string romType,
        DateTimeOffset? releaseDate)
    {
        var exact = fallbackResults.FirstOrDefault(x =>
            string.Equals(NormalizeCodeName(x.Codename), NormalizeCodeName(codename), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Version?.Trim(), version?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Region?.Trim(), region?.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.RomType?.Trim(), romType?.Trim(), StringComparison.OrdinalIgnoreCase));

        if (exact != null)
            return exact;

        var normalizedCodeName = NormalizeCodeName(codename);
        var normalizedRegion = region?.Trim() ?? string.Empty;
        var normalizedRomType = romType?.Trim() ?? string.Empty;
        var candidates = fallbackResults
            .Where(x =>
                string.Equals(NormalizeCodeName(x.Codename), normalizedCodeName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.Region?.Trim(), normalizedRegion, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.RomType?.Trim(), normalizedRomType, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (candidates.Count == 0)
            return null;

        if (releaseDate.HasValue)
        {
            var dateMatch = candidates.FirstOrDefault(x => x.ReleaseDate.HasValue &&
                                                           x.ReleaseDate.Value.UtcDateTime.Date == releaseDate.Value.UtcDateTime.Date);
            if (dateMatch != null)
                return dateMatch;
        }

        return candidates.FirstOrDefault(x => VersionsLookEquivalent(x.Version, version));
    }

    private static bool VersionsLookEquivalent(string? left, string? right)
    {
        var normalizedLeft = NormalizeVersion(left);
        var normalizedRight = NormalizeVersion(right);
        if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
            return false;

        return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase) ||
               normalizedLeft.EndsWith(normalizedRight, StringComparison.OrdinalIgnoreCase) ||
               normalizedRight.EndsWith(normalizedLeft, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases and strips a leading "os" and then a leading "v", so "V14.0.1" becomes "14.0.1".
    /// </summary>
    private static string NormalizeVersion(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.StartsWith("os", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[2..];
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[1..];

        return normalized;
    }
}
