/*
 * Defines the compatibility catalog data (a package holding many entries) and the codec that
 * loads, validates and searches it. Catalog JSON, whether embedded in the assembly or supplied as
 * text, goes through Parse, which checks the byte size, deserializes and then runs Validate on the
 * package and each entry. Normalize folds text to lowercase letters and digits without diacritics.
 * Entries use it for their search text and for detecting duplicate models, and Search uses it for
 * query tokens, so both sides of a match are compared in the same form.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelriZa.Compatibility;

public sealed record CompatibilityEntry
{
    public string Id { get; init; } = "";
    public PartKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Brand { get; init; } = "";
    public string PartCode { get; init; } = "";
    public string Technology { get; init; } = "";
    public string Frame { get; init; } = "";
    public List<string> Models { get; init; } = [];
    public string ModelCodes { get; init; } = "";
    public string Conditions { get; init; } = "";
    public string SourceName { get; init; } = "";
    public string SourceUrl { get; init; } = "";
    public string SourceDate { get; init; } = "";
    public bool Active { get; init; } = true;

    /// <summary>
    /// The zero value of Kind gets the second label and any other value gets the first.
    /// </summary>
    [JsonIgnore] public string KindLabel => Kind != default ? "LCD / Ekran" : "Kırılmaz Cam";
    [JsonIgnore] public string ModelList => string.Join(" • ", Models);
    [JsonIgnore] public string EvidenceLabel => "Kaynak beyanı · fiziksel test yapılmadı";
    /// <summary>
    /// Built from Normalize on each access, so Search can match normalized query tokens as plain
    /// ordinal substrings.
    /// </summary>
    [JsonIgnore] public string SearchText => CatalogCodec.Normalize(string.Join(' ', Title, Brand, PartCode, ModelCodes, Technology, Frame, ModelList, Conditions, SourceName));
}

public sealed record CatalogPackage
{
    public int SchemaVersion { get; init; } = 1;
    public long Revision { get; init; } = 1;
    public string PublishedAt { get; init; } = "";
    public List<CompatibilityEntry> Entries { get; init; } = [];
}

public static class CatalogCodec
{
    /// <summary>
    /// Checked by Parse against the UTF-8 byte count of the text, before any deserialization.
    /// </summary>
    public const int MaximumBytes = 16 * 1024 * 1024;
    public const int MaximumEntries = 20_000;
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() }, MaxDepth = 16 };

    public static string Normalize(string value)
    {
        var sb = new StringBuilder();
        var formD = value.Replace('ı', 'i').Replace('İ', 'I').Normalize(NormalizationForm.FormD);
        foreach (var ch in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    public static CatalogPackage Parse(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw new InvalidDataException("Katalog 16 MB sınırını aşıyor.");
        // A JSON literal null deserializes to null and is rejected here.
        var package = JsonSerializer.Deserialize<CatalogPackage>(json, Json) ?? throw new InvalidDataException("Katalog boş.");
        Validate(package);
        return package;
    }

    public static void Validate(CatalogPackage package)
    {
        // Only schema version 1 is accepted. Revision must be at least 1 and there may be at most
        // 20,000 entries.
        if (package.SchemaVersion != 1 || package.Revision < 1 || package.Entries is null || package.Entries.Count > MaximumEntries)
            throw new InvalidDataException("Katalog sürümü, boyutu veya biçimi geçersiz.");
        if (!DateTimeOffset.TryParse(package.PublishedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidDataException("Katalog yayın tarihi geçersiz.");
        // Ids are unique ignoring case, so "A-1" and "a-1" count as a duplicate.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in package.Entries)
        {
            // Runs before the Id is added, so a null entry or null Id is rejected first.
            Validate(entry);
            if (!ids.Add(entry.Id)) throw new InvalidDataException($"Tekrarlanan grup kodu: {entry.Id}");
        }
    }

    public static void Validate(CompatibilityEntry entry)
    {
        if (entry is null) throw new InvalidDataException("Boş kayıt.");
        // Enum.IsDefined rejects numeric Kind values that have no enum member.
        if (!Enum.IsDefined(entry.Kind) || string.IsNullOrWhiteSpace(entry.Id) || entry.Id.Length > 100 || entry.Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_' && c != '.'))
            throw new InvalidDataException("Grup kodu geçersiz. Harf, rakam, nokta, alt çizgi ve tire kullanın.");
        var fields = new[]
        {
            ("Başlık", entry.Title, 200), ("Marka", entry.Brand, 150), ("Parça kodu", entry.PartCode, 200), ("Teknoloji", entry.Technology, 100),
            ("Çerçeve", entry.Frame, 100), ("Model kodları", entry.ModelCodes, 1500), ("Koşullar", entry.Conditions, 3000), ("Kaynak adı", entry.SourceName, 200),
            ("Kaynak URL", entry.SourceUrl, 2048), ("Kaynak tarihi", entry.SourceDate, 10)
        };
        // Null, over-length or NUL-containing values are all rejected. The SourceDate limit of 10
        // equals the length of yyyy-MM-dd.
        foreach (var (label, value, max) in fields)
            if (value is null || value.Length > max || value.Contains('\0')) throw new InvalidDataException($"{label} alanı geçersiz.");
        if (string.IsNullOrWhiteSpace(entry.Title) || string.IsNullOrWhiteSpace(entry.SourceName) || string.IsNullOrWhiteSpace(entry.Conditions))
            throw new InvalidDataException($"{entry.Id}: başlık, kaynak adı ve uyum koşulları zorunlu.");
        // Duplicates are counted after Normalize, so "Galaxy A5" and "galaxy-a5" both become
        // "galaxya5" and are rejected together.
        if (entry.Models is null || entry.Models.Count is < 1 or > 200 || entry.Models.Any(m => string.IsNullOrWhiteSpace(m) || m.Length > 150 || m.Any(char.IsControl)) || entry.Models.Select(Normalize).Distinct().Count() != entry.Models.Count)
            throw new InvalidDataException($"{entry.Id}: modeller boş, tekrarlı veya çok uzun.");
        // An empty URL is allowed, while a non-empty one must pass TrySourceUri.
        if (entry.SourceUrl.Length != 0 && !TrySourceUri(entry.SourceUrl, out _)) throw new InvalidDataException($"{entry.Id}: kaynak için geçerli bir HTTP(S) adresi girin veya boş bırakın.");
        if (!DateOnly.TryParseExact(entry.SourceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new InvalidDataException($"{entry.Id}: kaynak tarihi yyyy-MM-dd biçiminde olmalı.");
    }

    /// <summary>
    /// Accepts only absolute http or https URIs that have a host and no user-info part.
    /// </summary>
    public static bool TrySourceUri(string value, out Uri uri) => Uri.TryCreate(value, UriKind.Absolute, out uri!) && uri.Scheme is "https" or "http" && string.IsNullOrEmpty(uri.UserInfo) && !string.IsNullOrEmpty(uri.Host);

    public static CatalogPackage Bundled()
    {
        // The embedded resource still goes through Parse, so it gets the same size and validation
        // checks as external input.
        using var stream = typeof(CatalogCodec).Assembly.GetManifestResourceStream("SelriZa.Compatibility.Data.catalog.json") ?? throw new InvalidDataException("Dahili uyumluluk kataloğu bulunamadı.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static IReadOnlyList<CompatibilityEntry> Search(IEnumerable<CompatibilityEntry> entries, PartKind kind, string query, bool includeInactive = false)
    {
        // Splitting on an empty separator array splits on whitespace. Tokens that normalize to
        // nothing are dropped, so an empty query yields no tokens and All matches every entry of
        // the kind.
        var tokens = query.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries).Select(Normalize).Where(t => t.Length != 0).ToArray();
        return entries.Where(e => (e.Active || includeInactive) && e.Kind == kind && tokens.All(t => e.SearchText.Contains(t, StringComparison.Ordinal))).OrderBy(e => e.Brand).ThenBy(e => e.Title).ThenBy(e => e.Id).ToArray();
    }
}
