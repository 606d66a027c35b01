/*
 * Finds a product photo for a suspected faulty part named by a panic-analysis candidate, then
 * downloads it and caches it on disk. FindAsync maps the hardware identifier to a marketing name
 * and tries three sources in order: guessed iFixit product URLs built from a model slug plus
 * component-specific suffixes, product links scraped from search results, and links scraped from
 * the model's parts catalog page. Every candidate page goes through
 * TryDownloadVerifiedProductImageAsync, which accepts a page only when its og:title names the
 * exact model and a component term, and the first saved image wins. The component classifier
 * helpers keep suffixes, link filters, search queries and title terms consistent with each other.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.UI.Services;

/// <summary>
/// Instances hold no state: FindAsync is the only instance member, and everything it calls is
/// static.
/// </summary>
internal sealed class ApplePartImageLookupService
{
    /// <summary>
    /// One client is shared by all lookups. The 15-second timeout applies to each request,
    /// including image downloads, and a timeout is swallowed as a failed attempt unless the
    /// caller's token was cancelled.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Captures the content attribute of an og:image meta tag. The property attribute must come
    /// before content in the same tag, so a tag written the other way round yields an empty match.
    /// </summary>
    private static readonly Regex OgImageRegex = new("<meta[^>]+property=[\"']og:image[\"'][^>]+content=[\"'](?<value>[^\"']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Has the same attribute-order requirement as OgImageRegex, applied to og:title.
    /// </summary>
    private static readonly Regex OgTitleRegex = new("<meta[^>]+property=[\"']og:title[\"'][^>]+content=[\"'](?<value>[^\"']+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures product hrefs in absolute or site-relative form and stops at a quote, '?' or '#',
    /// so query strings and fragments are left out of the link.
    /// </summary>
    private static readonly Regex ProductLinkRegex = new("href=[\"'](?<value>(?:https://www\\.ifixit\\.com)?/products/[^\"'?#]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Keys are hardware identifiers compared case-insensitively, and several identifiers can share
    /// one marketing name. FindAsync returns null for any identifier not listed here.
    /// </summary>
    private static readonly Dictionary<string, string> MarketingModels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["iPhone10,1"] = "iPhone 8", ["iPhone10,4"] = "iPhone 8", ["iPhone10,2"] = "iPhone 8 Plus", ["iPhone10,5"] = "iPhone 8 Plus",
        ["iPhone10,3"] = "iPhone X", ["iPhone10,6"] = "iPhone X", ["iPhone11,2"] = "iPhone XS", ["iPhone11,4"] = "iPhone XS Max",
        ["iPhone11,6"] = "iPhone XS Max", ["iPhone11,8"] = "iPhone XR", ["iPhone12,1"] = "iPhone 11", ["iPhone12,3"] = "iPhone 11 Pro",
        ["iPhone12,5"] = "iPhone 11 Pro Max", ["iPhone12,8"] = "iPhone SE 2020", ["iPhone13,1"] = "iPhone 12 mini",
        ["iPhone13,2"] = "iPhone 12", ["iPhone13,3"] = "iPhone 12 Pro", ["iPhone13,4"] = "iPhone 12 Pro Max",
        ["iPhone14,2"] = "iPhone 13 Pro", ["iPhone14,3"] = "iPhone 13 Pro Max", ["iPhone14,4"] = "iPhone 13 mini",
        ["iPhone14,5"] = "iPhone 13", ["iPhone14,6"] = "iPhone SE 2022", ["iPhone14,7"] = "iPhone 14", ["iPhone14,8"] = "iPhone 14 Plus",
        ["iPhone15,2"] = "iPhone 14 Pro", ["iPhone15,3"] = "iPhone 14 Pro Max", ["iPhone15,4"] = "iPhone 15", ["iPhone15,5"] = "iPhone 15 Plus",
        ["iPhone16,1"] = "iPhone 15 Pro", ["iPhone16,2"] = "iPhone 15 Pro Max", ["iPhone17,1"] = "iPhone 16 Pro",
        ["iPhone17,2"] = "iPhone 16 Pro Max", ["iPhone17,3"] = "iPhone 16", ["iPhone17,4"] = "iPhone 16 Plus", ["iPhone17,5"] = "iPhone 16e"
    };

    /// <summary>
    /// The static constructor runs before the shared client is first used, so every request carries
    /// the same User-Agent header.
    /// </summary>
    static ApplePartImageLookupService() => HttpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SelriZa/1.4");

    /// <summary>
    /// Returns '-' for blank input, the marketing name for a known identifier after trimming, and
    /// otherwise the trimmed input; e.g. ' iPhone14,5 ' gives 'iPhone 13' and 'iPad1,1' stays
    /// 'iPad1,1'.
    /// </summary>
    public static string GetDisplayModelName(string hardwareModel)
        => string.IsNullOrWhiteSpace(hardwareModel) ? "-" : MarketingModels.TryGetValue(hardwareModel.Trim(), out var marketingModel) ? marketingModel : hardwareModel.Trim();

    public async Task<ApplePartImageLookupResult?> FindAsync(ApplePanicPartCandidate? candidate, CancellationToken cancellationToken = default)
    {
        // Unlike GetDisplayModelName, this lookup does not trim the detected model. An unknown
        // model stops the lookup before any network request is made.
        if (candidate is null || !MarketingModels.TryGetValue(candidate.DetectedModel, out var marketingModel)) return null;
        var suffixes = GetProductSuffixes(candidate.Component, marketingModel);
        // An empty list means the component is composite, a battery-communication signal or
        // unrecognised. Returning here also skips the search and catalog fallbacks.
        if (suffixes.Count == 0) return null;
        // E.g. 'iPhone 13 Pro' becomes 'iphone-13-pro', giving URLs such as
        // .../products/iphone-13-pro-replacement-battery.
        var modelSlug = ToSlug(marketingModel);
        foreach (var suffix in suffixes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var productUrl = $"https://www.ifixit.com/products/{modelSlug}-{suffix}";
            var result = await TryDownloadVerifiedProductImageAsync(candidate, marketingModel, productUrl, cancellationToken);
            if (result is not null) return result;
        }
        // The fallbacks run only when no guessed URL verified, and the catalog is tried only when
        // search finds nothing.
        return await TryFindFromIFixitSearchAsync(candidate, marketingModel, cancellationToken)
            ?? await TryFindFromOfficialPartsCatalogAsync(candidate, marketingModel, cancellationToken);
    }

    private static async Task<ApplePartImageLookupResult?> TryFindFromIFixitSearchAsync(ApplePanicPartCandidate candidate, string marketingModel, CancellationToken cancellationToken)
    {
        // Cancellation by the caller is rethrown. Any other failure, including a client timeout,
        // ends this fallback with null.
        try
        {
            // Battery components produce no queries, so for them this loop does not run.
            foreach (var query in BuildSearchQueries(candidate.Component, marketingModel))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var searchUrl = "https://www.ifixit.com/Search?query=" + Uri.EscapeDataString(query);
                using var response = await HttpClient.GetAsync(searchUrl, cancellationToken);
                if (!response.IsSuccessStatusCode) continue;
                var html = await response.Content.ReadAsStringAsync(cancellationToken);
                // Links are HTML-decoded, filtered to the component, made absolute and
                // de-duplicated ignoring case. At most six per query are fetched, which bounds the
                // page requests.
                var links = ProductLinkRegex.Matches(html).Cast<Match>()
                    .Select(match => WebUtility.HtmlDecode(match.Groups["value"].Value))
                    .Where(value => IsRelevantProductLink(value, candidate.Component))
                    .Select(value => value.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? value : "https://www.ifixit.com" + value)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToList();
                foreach (var productUrl in links)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var result = await TryDownloadVerifiedProductImageAsync(candidate, marketingModel, productUrl, cancellationToken);
                    if (result is not null) return result;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { }
        return null;
    }

    private static async Task<ApplePartImageLookupResult?> TryFindFromOfficialPartsCatalogAsync(ApplePanicPartCandidate candidate, string marketingModel, CancellationToken cancellationToken)
    {
        try
        {
            // Each run of non-alphanumeric characters becomes one underscore, keeping the original
            // case; e.g. 'iPhone SE 2020' gives 'iPhone_SE_2020'.
            var catalogKey = Regex.Replace(marketingModel.Trim(), "[^A-Za-z0-9]+", "_").Trim('_');
            var catalogUrl = $"https://www.ifixit.com/Parts/{catalogKey}";
            using var response = await HttpClient.GetAsync(catalogUrl, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;
            var html = await response.Content.ReadAsStringAsync(cancellationToken);
            // Uses the same pipeline as the search fallback, but takes up to eight links from this
            // single catalog page.
            var links = ProductLinkRegex.Matches(html).Cast<Match>()
                .Select(match => WebUtility.HtmlDecode(match.Groups["value"].Value))
                .Where(value => IsRelevantProductLink(value, candidate.Component))
                .Select(value => value.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? value : "https://www.ifixit.com" + value)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            foreach (var productUrl in links)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await TryDownloadVerifiedProductImageAsync(candidate, marketingModel, productUrl, cancellationToken);
                if (result is not null) return result;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { }
        return null;
    }

    /// <summary>
    /// Matches substrings of the lowercased link, and the branch order decides ties: a component
    /// containing both 'Battery' and a charging-port keyword is judged by the battery rule.
    /// </summary>
    private static bool IsRelevantProductLink(string productLink, string component)
    {
        if (string.IsNullOrWhiteSpace(productLink)) return false;
        // Aggregate declarations and matrix names are not physical parts and can
        // otherwise resurface cross-model assets through rank-only catalog search.
        if (IsBatteryCommunicationSignal(component)) return false;
        var value = productLink.ToLowerInvariant();
        // A battery adhesive product also contains 'battery' in its slug, so 'adhesive' links are
        // rejected.
        if (component.Contains("Battery", StringComparison.OrdinalIgnoreCase)) return value.Contains("battery", StringComparison.Ordinal) && !value.Contains("adhesive", StringComparison.Ordinal);
        // Gasket products can share connector wording, so 'gasket' links are rejected.
        if (IsChargingPortCandidate(component)) return (value.Contains("lightning-connector", StringComparison.Ordinal) || value.Contains("charge-port", StringComparison.Ordinal) || value.Contains("charging-port", StringComparison.Ordinal) || value.Contains("dock-connector", StringComparison.Ordinal) || value.Contains("usb-c-connector", StringComparison.Ordinal) || value.Contains("usb-c-port", StringComparison.Ordinal)) && !value.Contains("gasket", StringComparison.Ordinal);
        if (IsFrontSensorCandidate(component)) return value.Contains("front-sensor", StringComparison.Ordinal) || value.Contains("proximity", StringComparison.Ordinal) || value.Contains("earpiece-speaker-and-sensor", StringComparison.Ordinal);
        if (component.Contains("Wireless Charging", StringComparison.OrdinalIgnoreCase)) return value.Contains("wireless-charging", StringComparison.Ordinal);
        if (component.Contains("Power Button", StringComparison.OrdinalIgnoreCase)) return value.Contains("power-button", StringComparison.Ordinal) || value.Contains("power-and-volume", StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Fetches the product page, checks its og:title, downloads its og:image and writes it to the
    /// per-user cache. Any failed check or non-cancellation exception returns null, so the caller
    /// moves on to its next URL.
    /// </summary>
    private static async Task<ApplePartImageLookupResult?> TryDownloadVerifiedProductImageAsync(ApplePanicPartCandidate candidate, string marketingModel, string productUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var pageResponse = await HttpClient.GetAsync(productUrl, cancellationToken);
            if (!pageResponse.IsSuccessStatusCode) return null;
            var html = await pageResponse.Content.ReadAsStringAsync(cancellationToken);
            var title = WebUtility.HtmlDecode(OgTitleRegex.Match(html).Groups["value"].Value).Trim();
            var imageUrl = WebUtility.HtmlDecode(OgImageRegex.Match(html).Groups["value"].Value).Trim();
            // The image URL must be absolute and use https, so a relative og:image or an http link
            // is rejected.
            if (!IsVerifiedTitle(title, marketingModel, candidate.Component) || !Uri.TryCreate(imageUrl, UriKind.Absolute, out var imageUri) || imageUri.Scheme != Uri.UriSchemeHttps) return null;
            using var imageResponse = await HttpClient.GetAsync(imageUri, cancellationToken);
            // Size is checked twice, against the declared Content-Length here and against the
            // bytes after reading, because the header can be missing.
            if (!imageResponse.IsSuccessStatusCode || imageResponse.Content.Headers.ContentLength > 8 * 1024 * 1024) return null;
            var contentType = imageResponse.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
            var bytes = await imageResponse.Content.ReadAsByteArrayAsync(cancellationToken);
            if (bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return null;
            // There is one folder per detected identifier, e.g. 'iPhone14,5' gives 'iphone14-5'.
            // The file is named by the component slug, so a later image for the same model and
            // component overwrites the earlier one.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "PartImageCache", ToSlug(candidate.DetectedModel));
            Directory.CreateDirectory(root);
            var cachePath = Path.Combine(root, ToSlug(candidate.Component) + ".jpg");
            await File.WriteAllBytesAsync(cachePath, bytes, cancellationToken);
            return new ApplePartImageLookupResult { ImagePath = cachePath, Caption = marketingModel + " / " + candidate.Component, SourceUrl = productUrl };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// The model must appear without being followed by a letter, a digit or a Pro/Max/Plus/mini
    /// word. With model 'iPhone 13', 'iPhone 13 Pro Battery' fails and 'iPhone 13 Battery' passes.
    /// A component with no verification terms always fails.
    /// </summary>
    private static bool IsVerifiedTitle(string title, string marketingModel, string component)
    {
        if (string.IsNullOrWhiteSpace(title) || !Regex.IsMatch(title, Regex.Escape(marketingModel) + @"(?![A-Za-z0-9]|\s+(?:Pro|Max|Plus|mini)\b)", RegexOptions.IgnoreCase)) return false;
        return GetVerificationTerms(component).Any(term => title.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// FindAsync tries the guessed URLs in the order of this list. The composite check comes first,
    /// so 'Battery + Charging Port' yields nothing.
    /// </summary>
    private static List<string> GetProductSuffixes(string component, string marketingModel)
    {
        // Composite lines cannot be represented by one physical connector image.
        if (component.Contains(" + ", StringComparison.Ordinal)) return [];
        // Battery Communication is an aggregate signal, not a removable physical
        // part. Do not map it to a compatibility matrix or battery code.
        if (IsBatteryCommunicationSignal(component)) return [];
        // Names starting 'iPhone 15' or 'iPhone 16', including their Pro, Plus, Max and 16e
        // variants, get USB-C style suffixes, and every other model gets Lightning ones.
        if (IsChargingPortCandidate(component)) return marketingModel.StartsWith("iPhone 15", StringComparison.OrdinalIgnoreCase) || marketingModel.StartsWith("iPhone 16", StringComparison.OrdinalIgnoreCase) ? ["charge-port", "charging-port", "charging-port-assembly", "usb-c-connector", "usb-c-connector-assembly", "usb-c-port", "dock-connector"] : ["lightning-connector-assembly", "lightning-connector", "charging-port-assembly", "dock-connector"];
        if (component.Contains("Battery", StringComparison.OrdinalIgnoreCase)) return ["replacement-battery", "battery"];
        if (IsFrontSensorCandidate(component)) return ["front-sensor-cable", "front-sensor-assembly", "proximity-sensor-cable", "earpiece-speaker-and-front-sensor-assembly"];
        if (component.Contains("Wireless Charging", StringComparison.OrdinalIgnoreCase)) return ["wireless-charging-antenna-assembly", "wireless-charging-antenna", "wireless-charging-coil"];
        if (component.Contains("Power Button", StringComparison.OrdinalIgnoreCase)) return ["power-and-volume-button-cable", "power-and-volume-control-cable", "power-button-cable"];
        return [];
    }

    /// <summary>
    /// A title passes if it contains any one term, ignoring case. For power buttons, 'Power' or
    /// 'Button' alone is enough.
    /// </summary>
    private static string[] GetVerificationTerms(string component)
    {
        // Battery communication may be shared by TG0B/TB0T/BM chips; tying it to
        // a battery image creates a misleading replacement recommendation.
        if (IsBatteryCommunicationSignal(component)) return [];
        if (IsChargingPortCandidate(component)) return ["Lightning Connector", "USB-C Connector", "Charging Port", "Dock Connector"];
        if (component.Contains("Battery", StringComparison.OrdinalIgnoreCase)) return ["Battery"];
        if (IsFrontSensorCandidate(component)) return ["Front Sensor", "Proximity"];
        if (component.Contains("Wireless Charging", StringComparison.OrdinalIgnoreCase)) return ["Wireless Charging"];
        if (component.Contains("Power Button", StringComparison.OrdinalIgnoreCase)) return ["Power", "Button"];
        return [];
    }

    /// <summary>
    /// Every caller checks this before the general Battery rule, so a component such as 'Battery
    /// Communication' never reaches battery suffixes, links or terms.
    /// </summary>
    private static bool IsBatteryCommunicationSignal(string component)
        => component.Contains("Battery Communication", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Gas Gauge", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Battery Data", StringComparison.OrdinalIgnoreCase)
        || component.Contains("TG0", StringComparison.OrdinalIgnoreCase)
        || component.Contains("TB0", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Microphone, air-pressure and bottom-flex names also count here, so they share the
    /// charging-port suffixes, link filters, terms and queries.
    /// </summary>
    private static bool IsChargingPortCandidate(string component)
        => component.Contains("Charging Port", StringComparison.OrdinalIgnoreCase) || component.Contains("Charge Port", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Dock Flex", StringComparison.OrdinalIgnoreCase) || component.Contains("Dock Connector", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Bottom Flex", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Bottom Microphone", StringComparison.OrdinalIgnoreCase) || component.Contains("Air Pressure", StringComparison.OrdinalIgnoreCase)
        || component.Contains("Prs0", StringComparison.OrdinalIgnoreCase) || component.Contains("Mic1", StringComparison.OrdinalIgnoreCase) || component.Contains("MIC2", StringComparison.OrdinalIgnoreCase);

    private static bool IsFrontSensorCandidate(string component) => component.Contains("Proximity", StringComparison.OrdinalIgnoreCase) || component.Contains("Front Sensor", StringComparison.OrdinalIgnoreCase) || component.Contains("Top Sensor", StringComparison.OrdinalIgnoreCase) || component.Contains("Earpiece", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A lazy iterator. Battery and unrecognised components yield nothing, so the search fallback
    /// does nothing for them.
    /// </summary>
    private static IEnumerable<string> BuildSearchQueries(string component, string marketingModel)
    {
        if (IsChargingPortCandidate(component)) { yield return marketingModel + " charging port flex"; yield return marketingModel + " dock connector assembly"; yield return marketingModel + " USB-C connector assembly"; yield break; }
        if (IsFrontSensorCandidate(component)) { yield return marketingModel + " front sensor flex"; yield return marketingModel + " proximity sensor flex"; yield break; }
        if (component.Contains("Wireless Charging", StringComparison.OrdinalIgnoreCase)) { yield return marketingModel + " wireless charging flex"; yield break; }
        if (component.Contains("Power Button", StringComparison.OrdinalIgnoreCase)) { yield return marketingModel + " power button flex"; yield break; }
    }

    /// <summary>
    /// Lowercases the value, replaces each run of characters outside a-z0-9 with one hyphen and
    /// trims hyphens; e.g. 'iPhone SE 2020' gives 'iphone-se-2020'.
    /// </summary>
    private static string ToSlug(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
}

/// <summary>
/// Holds the path of the cached image, a 'model / component' caption and the product page the image
/// came from.
/// </summary>
internal sealed class ApplePartImageLookupResult
{
    public string ImagePath { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
}
