/*
 * Loads engineering-ROM entries whose download links point at Google Drive, and searches them by
 * brand, model, codename and keyword. The archive text accepts two layouts, and LoadEntries reads
 * it in order with running state. Pipe-delimited lines become entries directly. A free-text line
 * is held as a pending title for the next bare Drive link, and date lines set the date for the
 * entries that follow. Entries from both the archive and the caller are deduplicated by the Drive
 * file id that GetDriveKey extracts, so different link forms for one file collapse into a single
 * entry.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

public sealed class EngRomArchiveService
{
    private const string ArchiveRelativePath = "Data/eng_rom_archive.txt";
    private const string EmbeddedArchiveName = "SelriZa.UI.Data.eng_rom_archive.txt";
    /// <summary>
    /// Accepts the drive, docs and drive.usercontent Google hosts. The match stops at whitespace,
    /// '|', angle brackets and quotes, so match.Value excludes any trailing columns on the line.
    /// </summary>
    private static readonly Regex DriveUrlRegex = new(@"https?://(?:drive|docs|drive\.usercontent)\.google\.com/[^\s|<>\""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 captures the id from a "/file/d/&lt;id&gt;" path; group 2 captures it from an "id="
    /// query parameter.
    /// </summary>
    private static readonly Regex DriveIdRegex = new(@"/file/d/([^/?#]+)|[?&]id=([^&#]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts three whole-line date shapes: day, month word (Turkish letters allowed) and year;
    /// yyyy-MM-dd; or dd.MM.yyyy.
    /// </summary>
    private static readonly Regex DateLineRegex = new(@"^\d{1,2}\s+[A-Za-zÇĞİÖŞÜçğıöşü]+\s+\d{4}$|^\d{4}-\d{2}-\d{2}$|^\d{2}\.\d{2}\.\d{4}$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// With includeBuiltIn false, only the shared entries are searched. Shared entries win on a
    /// duplicate key. Entries with a blank DriveUrl all share the key "" and only the first
    /// survives. The keyword is checked against eight fields, and results are ordered by codename,
    /// then title.
    /// </summary>
    public IReadOnlyList<EngRomArchiveEntry> Search(
        string? brand,
        string? model,
        string? codename,
        string? keyword,
        IEnumerable<EngRomArchiveEntry>? sharedEntries = null,
        bool includeBuiltIn = true)
    {
        var entries = (sharedEntries ?? Enumerable.Empty<EngRomArchiveEntry>())
            .Concat(includeBuiltIn ? LoadEntries() : Array.Empty<EngRomArchiveEntry>())
            .GroupBy(entry => GetDriveKey(entry.DriveUrl), StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        var brandFilter = Normalize(brand);
        var modelFilter = Normalize(model);
        var codenameFilter = Normalize(codename);
        var keywordFilter = Normalize(keyword);

        return entries
            .Where(entry => Matches(entry.Brand, brandFilter))
            .Where(entry => Matches(entry.Model, modelFilter))
            .Where(entry => Matches(entry.Codename, codenameFilter))
            .Where(entry =>
                keywordFilter is null ||
                Matches(entry.Brand, keywordFilter) ||
                Matches(entry.Model, keywordFilter) ||
                Matches(entry.Codename, keywordFilter) ||
                Matches(entry.Chipset, keywordFilter) ||
                Matches(entry.Title, keywordFilter) ||
                Matches(entry.FileName, keywordFilter) ||
                Matches(entry.Keywords, keywordFilter) ||
                Matches(entry.DriveUrl, keywordFilter))
            .OrderBy(entry => entry.Codename, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<EngRomArchiveEntry> LoadEntries()
    {
        var lines = LoadArchiveLines();
        var parsed = new List<EngRomArchiveEntry>();
        string? currentTitle = null;
        string? currentDate = null;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            // A date line leaves the pending title alone. The date stays in force for every later
            // entry until the next date line and is never cleared.
            if (DateLineRegex.IsMatch(line))
            {
                currentDate = line;
                continue;
            }

            // A delimited entry stands alone and discards any pending title.
            var delimited = TryParseDelimitedLine(line);
            if (delimited is not null)
            {
                parsed.Add(delimited);
                currentTitle = null;
                continue;
            }

            // A bare link pairs with the preceding title line: "ginkgo:" gives Codename "ginkgo"
            // and Title "ginkgo ENG ROM"; with no title, Codename is empty and Title is "ENG ROM".
            // This branch also catches lines with a link that TryParseDelimitedLine rejected for
            // having fewer than three fields.
            var match = DriveUrlRegex.Match(line);
            if (match.Success)
            {
                var title = CleanTitle(currentTitle);
                parsed.Add(new EngRomArchiveEntry
                {
                    Codename = title,
                    Title = string.IsNullOrWhiteSpace(title) ? "ENG ROM" : title + " ENG ROM",
                    DriveUrl = match.Value,
                    SourceDate = currentDate ?? string.Empty,
                    Source = "Telegram / Google Drive",
                    Keywords = "eng rom engineering google drive"
                });
                currentTitle = null;
                continue;
            }

            // Any other line replaces the pending title, so only the last such line before a link
            // counts.
            currentTitle = line;
        }

        // Keys are compared ignoring case here, so "/file/d/ABC/view" and "uc?id=ABC" forms of one
        // file keep only the first in file order.
        return parsed
            .Where(entry => !string.IsNullOrWhiteSpace(entry.DriveUrl))
            .GroupBy(entry => GetDriveKey(entry.DriveUrl), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    public string GetArchivePath()
    {
        return HasEmbeddedArchive()
            ? "Dahili arşiv"
            : GetFallbackArchivePath();
    }

    /// <summary>
    /// The embedded resource comes first; otherwise the disk file is read, with a header-only file
    /// created if it is missing.
    /// </summary>
    private static string[] LoadArchiveLines()
    {
        using var stream = typeof(EngRomArchiveService).Assembly.GetManifestResourceStream(EmbeddedArchiveName);
        if (stream is not null)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd().Split(["\r\n", "\n"], StringSplitOptions.None);
        }

        var archivePath = GetFallbackArchivePath();
        EnsureArchiveFile(archivePath);
        return File.ReadAllLines(archivePath);
    }

    private static bool HasEmbeddedArchive()
    {
        using var stream = typeof(EngRomArchiveService).Assembly.GetManifestResourceStream(EmbeddedArchiveName);
        return stream is not null;
    }

    private static string GetFallbackArchivePath()
    {
        // Three directory levels above the output directory, used when that file exists; otherwise
        // the path beside the executable.
        var fromSource = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ArchiveRelativePath));
        return File.Exists(fromSource)
            ? fromSource
            : Path.Combine(AppContext.BaseDirectory, ArchiveRelativePath);
    }

    private static EngRomArchiveEntry? TryParseDelimitedLine(string line)
    {
        if (!line.Contains('|', StringComparison.Ordinal))
        {
            return null;
        }

        // Fewer than three fields returns null, leaving the line to the bare-link handling in
        // LoadEntries.
        var parts = line.Split('|').Select(part => part.Trim()).ToArray();
        if (parts.Length < 3)
        {
            return null;
        }

        // The link is the first field, in any position, that contains a Drive URL, and the whole
        // trimmed field is stored. A line with no Drive link returns null and later becomes the
        // pending title, because the whole-line regex fails too.
        var url = parts.FirstOrDefault(part => DriveUrlRegex.IsMatch(part));
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        return new EngRomArchiveEntry
        {
            Codename = GetPart(parts, 0),
            Title = GetPart(parts, 1),
            DriveUrl = url,
            SourceDate = GetPart(parts, 3),
            Source = string.IsNullOrWhiteSpace(GetPart(parts, 4)) ? "Telegram / Google Drive" : GetPart(parts, 4),
            Brand = GetPart(parts, 5),
            Model = GetPart(parts, 6),
            Chipset = GetPart(parts, 7),
            Keywords = GetPart(parts, 8)
        };
    }

    /// <summary>
    /// Writes the header only when the file is missing, never overwriting an existing archive.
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

        var seed = "# SelriZa ENG ROM Archive\r\n" +
                   "# Format: codename | title | google_drive_url | source_date | source | brand | model | chipset | keywords\r\n" +
                   "# Telegram'dan kopyalanan baslik + Google Drive linki ciftleri de desteklenir.\r\n";

        File.WriteAllText(archivePath, seed, Encoding.UTF8);
    }

    private static string GetPart(IReadOnlyList<string> parts, int index)
    {
        return index < parts.Count ? parts[index] : string.Empty;
    }

    /// <summary>
    /// Trims whitespace first, then leading and trailing '-', '|' and ':' characters; the same
    /// characters inside the text are kept.
    /// </summary>
    private static string CleanTitle(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Trim('-', '|', ':');
    }

    /// <summary>
    /// Returns the Drive file id when either id form is present; otherwise the trimmed URL, and ""
    /// for a blank URL.
    /// </summary>
    private static string GetDriveKey(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        var match = DriveIdRegex.Match(url);
        return match.Success
            ? (string.IsNullOrWhiteSpace(match.Groups[1].Value) ? match.Groups[2].Value : match.Groups[1].Value)
            : url.Trim();
    }

    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Only a plain, case-insensitive substring test, with no letter-and-digit fallback: here
    /// "SMG960F" does not find "SM-G960F".
    /// </summary>
    private static bool Matches(string? value, string? filter)
    {
        return filter is null || (!string.IsNullOrWhiteSpace(value) && value.Contains(filter, StringComparison.CurrentCultureIgnoreCase));
    }
}
