/*
 * Loads dump-archive entries from a pipe-delimited text archive and filters them by device fields
 * and a free keyword. LoadArchiveLines supplies raw lines from the embedded resource, or else from
 * a disk file that is created with a header when missing. LoadEntries then turns each valid line
 * into an entry through TryParseLine. Search merges caller-supplied entries in front of those
 * entries, applies the per-field filters through Matches, and sorts the result. Nothing is cached,
 * so every Search or LoadEntries call rereads and reparses the whole archive.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

public sealed class DumpArchiveService
{
    /// <summary>
    /// Resolved both three directory levels above the output directory and directly under it; see
    /// GetFallbackArchivePath.
    /// </summary>
    private const string ArchiveRelativePath = "Data/dump_archive.txt";
    /// <summary>
    /// Manifest resource checked first; when the assembly carries it, the disk file is neither read
    /// nor created.
    /// </summary>
    private const string EmbeddedArchiveName = "SelriZa.UI.Data.dump_archive.txt";
    /// <summary>
    /// Only tests that a URL appears somewhere in the url column; the stored Url is the whole
    /// trimmed column. The character class stops at whitespace, '|', angle brackets and quotes.
    /// </summary>
    private static readonly Regex UrlRegex = new(@"https?://[^\s|<>\""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public IReadOnlyList<DumpArchiveEntry> Search(
        string? brand,
        string? model,
        string? codename,
        string? memoryType,
        string? fileType,
        string? keyword,
        IEnumerable<DumpArchiveEntry>? sharedEntries = null)
    {
        // Shared entries come first, so on a duplicate trimmed URL (compared case-sensitively
        // here) the shared entry is kept over the archive one.
        var entries = (sharedEntries ?? Enumerable.Empty<DumpArchiveEntry>())
            .Concat(LoadEntries())
            .GroupBy(entry => entry.Url.Trim(), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        // Blank filters become null and are then skipped; each remaining field filter must match
        // its own field.
        var brandFilter = Normalize(brand);
        var modelFilter = Normalize(model);
        var codenameFilter = Normalize(codename);
        var memoryTypeFilter = Normalize(memoryType);
        var fileTypeFilter = Normalize(fileType);
        var keywordFilter = Normalize(keyword);

        return entries
            .Where(entry => Matches(entry.Brand, brandFilter))
            .Where(entry => Matches(entry.Model, modelFilter))
            .Where(entry => Matches(entry.Codename, codenameFilter))
            .Where(entry => Matches(entry.MemoryType, memoryTypeFilter))
            .Where(entry => Matches(entry.FileType, fileTypeFilter))
            .Where(entry =>
                keywordFilter is null ||
                Matches(entry.Brand, keywordFilter) ||
                Matches(entry.Model, keywordFilter) ||
                Matches(entry.Codename, keywordFilter) ||
                Matches(entry.MemoryType, keywordFilter) ||
                Matches(entry.FileType, keywordFilter) ||
                Matches(entry.Issue, keywordFilter) ||
                Matches(entry.Source, keywordFilter) ||
                Matches(entry.Keywords, keywordFilter) ||
                Matches(entry.Url, keywordFilter))
            .OrderBy(entry => entry.Brand, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Model, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Codename, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Skips blank and '#' lines and drops lines that fail to parse. Duplicate URLs, compared
    /// ignoring case, keep their first occurrence in file order.
    /// </summary>
    public IReadOnlyList<DumpArchiveEntry> LoadEntries()
    {
        return LoadArchiveLines()
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line) && !line.StartsWith("#", StringComparison.Ordinal))
            .Select(TryParseLine)
            .Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.Url))
            .Select(entry => entry!)
            .GroupBy(entry => entry.Url.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Returns a fixed label instead of a path when the resource is embedded, because no file is
    /// involved.
    /// </summary>
    public string GetArchivePath()
    {
        return HasEmbeddedArchive()
            ? "Dahili arşiv"
            : GetFallbackArchivePath();
    }

    /// <summary>
    /// Listing "\r\n" before "\n" splits Windows line endings without leaving a stray carriage
    /// return. On the disk path the file is ensured first, so a fresh machine gets only header
    /// comment lines and thus no entries.
    /// </summary>
    private static string[] LoadArchiveLines()
    {
        using var stream = typeof(DumpArchiveService).Assembly.GetManifestResourceStream(EmbeddedArchiveName);
        if (stream is not null)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd().Split(["\r\n", "\n"], StringSplitOptions.None);
        }

        var archivePath = GetFallbackArchivePath();
        EnsureArchiveFile(archivePath);
        return File.ReadAllLines(archivePath);
    }

    /// <summary>
    /// Opens and disposes the resource stream only to test whether it exists.
    /// </summary>
    private static bool HasEmbeddedArchive()
    {
        using var stream = typeof(DumpArchiveService).Assembly.GetManifestResourceStream(EmbeddedArchiveName);
        return stream is not null;
    }

    private static string GetFallbackArchivePath()
    {
        // Taken when that file exists; otherwise the copy beside the executable is used, which
        // EnsureArchiveFile may create.
        var fromSource = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ArchiveRelativePath));
        return File.Exists(fromSource)
            ? fromSource
            : Path.Combine(AppContext.BaseDirectory, ArchiveRelativePath);
    }

    private static DumpArchiveEntry? TryParseLine(string line)
    {
        // A line without any separator is treated as free text, not an entry.
        if (!line.Contains('|', StringComparison.Ordinal))
        {
            return null;
        }

        // Fields are trimmed; a '|' inside a field shifts every later column. Fewer than eight
        // fields means there is no url column.
        var parts = line.Split('|').Select(part => part.Trim()).ToArray();
        if (parts.Length < 8)
        {
            return null;
        }

        // A line with exactly eight fields gets empty SourceDate and Keywords from GetPart; fields
        // after the tenth are ignored.
        var url = GetPart(parts, 7);
        if (!UrlRegex.IsMatch(url))
        {
            return null;
        }

        return new DumpArchiveEntry
        {
            Brand = GetPart(parts, 0),
            Model = GetPart(parts, 1),
            Codename = GetPart(parts, 2),
            MemoryType = GetPart(parts, 3),
            FileType = GetPart(parts, 4),
            Issue = GetPart(parts, 5),
            Source = GetPart(parts, 6),
            Url = url,
            SourceDate = GetPart(parts, 8),
            Keywords = GetPart(parts, 9)
        };
    }

    /// <summary>
    /// Creates the directory, then writes the header only when the file is missing, so an existing
    /// archive is never overwritten.
    /// </summary>
    private static void EnsureArchiveFile(string archivePath)
    {
        var directory = Path.GetDirectoryName(archivePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        if (File.Exists(archivePath))
        {
            return;
        }

        var seed = "# SelriZa UFS/eMMC Dump Archive\r\n" +
                   "# Format: brand | model | codename | memory_type | file_type | issue | source | url | source_date | keywords\r\n" +
                   "# Uye girisi veya odeme isteyen support linkleri bu arsive eklenmez.\r\n";

        File.WriteAllText(archivePath, seed, Encoding.UTF8);
    }

    /// <summary>
    /// An out-of-range index yields an empty string, which makes trailing columns optional.
    /// </summary>
    private static string GetPart(IReadOnlyList<string> parts, int index)
    {
        return index < parts.Count ? parts[index] : string.Empty;
    }

    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A null filter passes every value, while a blank value fails any real filter. After a
    /// culture-aware, case-insensitive substring test, both sides are reduced to letters and
    /// digits: filter "SMG960F" then finds "SM-G960F". A filter of only punctuation, such as "--",
    /// compacts to empty and fails.
    /// </summary>
    private static bool Matches(string? value, string? filter)
    {
        if (filter is null)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (value.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        var compactValue = Compact(value);
        var compactFilter = Compact(filter);
        return compactFilter.Length > 0 && compactValue.Contains(compactFilter, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string Compact(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).ToArray());
    }
}
