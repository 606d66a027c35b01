/*
 * Reads compatibility catalog rows from an .xlsx workbook or a UTF-8 CSV file and turns them into
 * validated entries. Read yields one table per non-empty sheet, or one table for a CSV, each with
 * cleaned headers and no blank rows. AutoMap links each field key to a header column by alias.
 * Preview then builds an entry per row through Entry, collecting row errors instead of stopping.
 * PreviewEntries counts the results against the current package. Values and WriteWorkbook go the
 * other way, exporting entries with the first alias of each field as the header.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace SelriZa.Compatibility;

public static class CatalogImport
{
    /// <summary>
    /// The third argument lists the header aliases, separated by '|', that AutoMap compares after
    /// normalization; the first alias is the header WriteWorkbook writes. The array order is also
    /// the export column order, so Models is column 5 and Conditions is column 10, which the widths
    /// in WriteWorkbook depend on.
    /// </summary>
    public static readonly ImportField[] Fields = [
        new("Id", "Grup kodu (boşsa otomatik)", "GrupKodu|Grup Kodu|Id|GroupId", false), new("Kind", "Tür (Cam / LCD)", "Tur|Tür|Kind|Type", true),
        new("Title", "Başlık", "Baslik|Başlık|Title|UrunAdi|Ürün Adı", true), new("Brand", "Marka", "Marka|Brand", false),
        new("Models", "Uyumlu modeller (| ile ayırın)", "Modeller|UyumluModeller|Uyumlu Modeller|Models|Compatible Models", true),
        new("ModelCodes", "Cihaz model kodları", "ModelKodlari|Model Kodları|ModelCodes", false),
        new("PartCode", "Parça / ürün kodu", "ParcaKodu|Parça Kodu|PartCode|SKU", false),
        new("Technology", "Cam türü / panel", "Teknoloji|CamTipi|Panel|Technology", false), new("Frame", "Çerçeve", "Cerceve|Çerçeve|Frame", false),
        new("Conditions", "Uyum koşulları", "Kosullar|Koşullar|Conditions|Not|Notes", true),
        new("SourceName", "Kaynak adı", "KaynakAdi|Kaynak Adı|SourceName|Supplier", true),
        new("SourceUrl", "Kaynak bağlantısı (varsa)", "KaynakUrl|Kaynak URL|SourceUrl|URL", false),
        new("SourceDate", "Kaynak tarihi (yyyy-MM-dd)", "KaynakTarihi|Kaynak Tarihi|SourceDate|Date", true),
        new("Active", "Aktif (true / false)", "Aktif|Active", false) ];
    public static IReadOnlyList<ImportTable> Read(string path)
    {
        var info = new FileInfo(path);
        // The file size limit is checked before any parsing, so an oversized file is rejected
        // without being loaded.
        if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException("Dosya 16 MB sınırını aşıyor.");
        if (info.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            // The uncompressed entry sizes are summed from the zip directory, so a small archive
            // that would expand to a huge size is refused before ClosedXML loads it. The zip is
            // disposed before the workbook opens the same file.
            using (var zip = ZipFile.OpenRead(path))
                if (zip.Entries.Sum(static e => e.Length) > 128L * 1024 * 1024) throw new InvalidDataException("Excel açılmış boyutu 128 MB sınırını aşıyor.");
            using var book = new XLWorkbook(path);
            var tables = new List<ImportTable>();
            foreach (var sheet in book.Worksheets)
            {
                var range = sheet.RangeUsed(); if (range is null) continue;
                // 20001 rows allows one header row plus 20,000 data rows.
                if (range.RowCount() > 20001 || range.ColumnCount() > 100) throw new InvalidDataException("Excel sayfası en fazla 20.000 kayıt ve 100 sütun içerebilir.");
                var rows = new List<string[]>();
                for (var r = range.FirstRow().RowNumber(); r <= range.LastRow().RowNumber(); r++)
                {
                    var row = new List<string>();
                    for (var c = range.FirstColumn().ColumnNumber(); c <= range.LastColumn().ColumnNumber(); c++)
                    { var cell = sheet.Cell(r, c); if (cell.HasFormula) throw new InvalidDataException($"{sheet.Name}!{cell.Address}: formül yerine değeri yapıştırın."); var value = cell.DataType == XLDataType.DateTime ? cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : cell.GetString(); if (value.Length > 16000) throw new InvalidDataException("Excel hücresi çok uzun."); row.Add(value.Trim()); }
                    rows.Add(row.ToArray());
                }
                // The first used row of each sheet becomes the header row, and rows whose cells
                // are all empty are dropped. A sheet with no used range was already skipped above.
                if (rows.Count > 0) tables.Add(new(sheet.Name, CleanHeaders(rows[0]), rows.Skip(1).Where(static r => r.Any(v => v.Length > 0)).ToArray()));
            }
            if (tables.Count == 0) throw new InvalidDataException("Excel dosyasında veri yok.");
            return tables;
        }
        if (!info.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(".xlsx veya UTF-8 .csv seçin. Eski .xls dosyasını Excel'de .xlsx olarak kaydedin.");
        // The decoder is created with throwOnInvalidBytes set, so a file that is not valid UTF-8
        // fails to read instead of being silently altered.
        var text = File.ReadAllText(path, new UTF8Encoding(false, true));
        if (text.StartsWith('\uFEFF')) text = text[1..];
        // Only the first physical line is parsed with each candidate delimiter, and the one giving
        // the most fields wins; a parse failure scores 0. OrderByDescending keeps ties in the
        // original order. For example, the header "A;B,C" scores 2 for ';', 2 for ',' and 1 for
        // tab, so ';' is chosen.
        var delimiter = new[] { ';', ',', '\t' }.OrderByDescending(d => { try { return ParseCsv(text.Split(['\r', '\n'], 2)[0], d)[0].Length; } catch (InvalidDataException) { return 0; } }).First();
        var cells = ParseCsv(text, delimiter);
        return [new(Path.GetFileName(path), CleanHeaders(cells[0]), cells.Skip(1).Where(static r => r.Any(v => v.Length > 0)).ToArray())];
    }
    private static string[] CleanHeaders(string[] headers)
    {
        var clean = headers.Select(h => h.Trim()).ToArray();
        // Duplicate headers are judged after the same CatalogCodec.Normalize that AutoMap uses, so
        // no two columns can match the same alias.
        if (clean.Length == 0 || clean.Any(string.IsNullOrWhiteSpace) || clean.Select(CatalogCodec.Normalize).Distinct().Count() != clean.Length) throw new InvalidDataException("Başlık satırında boş veya tekrarlanan sütun var.");
        return clean;
    }
    /// <summary>
    /// Parses the text as a small state machine. A quote opens quoting only at the start of a
    /// field. Inside quotes, a doubled quote becomes a literal quote, and delimiters and line
    /// breaks are kept as text. After a closing quote, only whitespace may follow until the next
    /// delimiter or line break, and that whitespace is discarded. "\r\n", a lone "\r" and a lone
    /// "\n" each end a row.
    /// </summary>
    public static List<string[]> ParseCsv(string text, char delimiter)
    {
        var rows = new List<string[]>(); var row = new List<string>(); var field = new StringBuilder(); bool quoted = false, endedQuote = false;
        void EndField() { row.Add(field.ToString()); field.Clear(); endedQuote = false; if (row.Count > 100) throw new InvalidDataException("CSV en fazla 100 sütun içerebilir."); }
        void EndRow() { EndField(); rows.Add(row.ToArray()); row.Clear(); if (rows.Count > 20001) throw new InvalidDataException("Çok fazla CSV satırı."); }
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted) { if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else if (ch == '"') { quoted = false; endedQuote = true; } else field.Append(ch); }
            else if (ch == delimiter) EndField();
            else if (ch is '\n' or '\r') { EndRow(); if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; }
            else if (ch == '"' && field.Length == 0 && !endedQuote) quoted = true;
            else if (endedQuote) { if (!char.IsWhiteSpace(ch)) throw new InvalidDataException("CSV tırnak kapanışından sonra geçersiz karakter."); }
            else field.Append(ch);
            // This check runs after every character, so an oversized field fails as soon as it
            // crosses the limit rather than at the end of the field.
            if (field.Length > 16000 || row.Count > 100) throw new InvalidDataException("CSV hücre/sütun sınırı aşıldı.");
        }
        if (quoted) throw new InvalidDataException("CSV içinde kapanmamış tırnak var.");
        // The last row is flushed when the text lacks a trailing line break. The endedQuote test
        // keeps a final row consisting of a single empty quoted field "". Text ending in a line
        // break adds no extra empty row.
        if (field.Length > 0 || row.Count > 0 || endedQuote) EndRow();
        // Empty text yields no rows, so Read can rely on cells[0] being present.
        if (rows.Count == 0) throw new InvalidDataException("CSV dosyası boş.");
        return rows;
    }
    /// <summary>
    /// Every field key gets an entry in the result: the index of the first header matching any of
    /// its aliases, or -1 when none match.
    /// </summary>
    public static Dictionary<string, int> AutoMap(ImportTable table) => Fields.ToDictionary(static f => f.Key, f => Array.FindIndex(table.Headers, h => f.Aliases.Split('|').Any(a => CatalogCodec.Normalize(a) == CatalogCodec.Normalize(h))));
    public static CompatibilityEntry Entry(IReadOnlyDictionary<string, string> values)
    {
        string V(string key) => values.TryGetValue(key, out var v) ? v.Trim() : "";
        var kind = CatalogCodec.Normalize(V("Kind"));
        // The accepted kind words are compared in their normalized form. The glass words map to
        // PartKind.Glass, and every other accepted word maps to Lcd.
        if (kind is not ("cam" or "lcd" or "kirilmazcam" or "glass" or "ekran" or "temperedglass" or "lcdekran")) throw new InvalidDataException("Tür Cam veya LCD olmalı.");
        var active = CatalogCodec.Normalize(V("Active"));
        // A blank Active value is accepted and gives an active entry.
        if (active is not ("true" or "evet" or "false" or "hayir" or "0" or "1" or "")) throw new InvalidDataException("Aktif true veya false olmalı.");
        // Without an Id, the key is "AUTO-" plus the first 20 uppercase hex characters of a
        // SHA-256 hash. The hash covers the kind, source name, source URL, part code (or the title
        // when the part code is empty), technology and frame. The same row therefore always gets
        // the same Id and updates its earlier import. Changing only the models, conditions or date
        // keeps the Id.
        var id = V("Id"); if (id.Length == 0) id = "AUTO-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', kind, CatalogCodec.Normalize(V("SourceName")), V("SourceUrl"), CatalogCodec.Normalize(V("PartCode").Length > 0 ? V("PartCode") : V("Title")), V("Technology"), V("Frame"))))).Substring(0, 20);
        // Models are split on '|' with entries trimmed and empty entries dropped, so the " | "
        // separator written by Values reads back into the same list.
        var entry = new CompatibilityEntry { Id = id, Kind = kind is "cam" or "kirilmazcam" or "glass" or "temperedglass" ? PartKind.Glass : PartKind.Lcd, Title = V("Title"), Brand = V("Brand"), Models = V("Models").Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(), ModelCodes = V("ModelCodes"), PartCode = V("PartCode"), Technology = V("Technology"), Frame = V("Frame"), Conditions = V("Conditions"), SourceName = V("SourceName"), SourceUrl = V("SourceUrl"), SourceDate = V("SourceDate"), Active = active is not ("false" or "0" or "hayir") };
        CatalogCodec.Validate(entry);
        return entry;
    }
    public static Dictionary<string, string> Values(CompatibilityEntry e) => new()
    {
        ["Id"] = e.Id, ["Kind"] = e.Kind == PartKind.Glass ? "Cam" : "LCD", ["Title"] = e.Title, ["Brand"] = e.Brand, ["Models"] = string.Join(" | ", e.Models), ["ModelCodes"] = e.ModelCodes,
        ["PartCode"] = e.PartCode, ["Technology"] = e.Technology, ["Frame"] = e.Frame, ["Conditions"] = e.Conditions, ["SourceName"] = e.SourceName,
        ["SourceUrl"] = e.SourceUrl, ["SourceDate"] = e.SourceDate, ["Active"] = e.Active.ToString()
    };
    /// <summary>
    /// Each row is turned into an entry on its own. A failing row adds a message numbered n + 2,
    /// with the first data row shown as 2 after the header, and does not stop the import.
    /// Exceptions other than InvalidDataException and ArgumentException propagate to the caller.
    /// </summary>
    public static ImportPreview Preview(ImportTable table, IReadOnlyDictionary<string, int> mapping, IReadOnlyDictionary<string, string> defaults, CatalogPackage current)
    {
        var accepted = new List<CompatibilityEntry>(); var errors = new List<string>(); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingById = current.Entries.ToDictionary(static e => e.Id, StringComparer.OrdinalIgnoreCase);
        for (var n = 0; n < table.Rows.Count; n++)
        {
            try
            {
                var row = table.Rows[n]; if (row.Length != table.Headers.Length) throw new InvalidDataException("Sütun sayısı başlıkla eşleşmiyor.");
                // A missing, -1 or out-of-range mapping falls back to the caller's default for
                // that key, and then to an empty string.
                string V(ImportField f) => mapping.TryGetValue(f.Key, out var i) && i >= 0 && i < row.Length ? row[i] : defaults.GetValueOrDefault(f.Key, "");
                var entry = Entry(Fields.ToDictionary(static f => f.Key, V));
                // Ids are compared case-insensitively, so the first row with a given Id is kept
                // and later rows with the same Id are reported as errors.
                if (!ids.Add(entry.Id)) throw new InvalidDataException("Dosyada tekrarlanan grup kodu: " + entry.Id);
                // An Id that already exists is accepted as an update only when its kind is
                // unchanged.
                if (existingById.TryGetValue(entry.Id, out var existing) && existing.Kind != entry.Kind) throw new InvalidDataException("Grup kodu farklı türde mevcut.");
                accepted.Add(entry);
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { errors.Add($"Satır {n + 2}: {ex.Message}"); }
        }
        return PreviewEntries(accepted, current, errors);
    }
    public static ImportPreview PreviewEntries(IReadOnlyList<CompatibilityEntry> entries, CatalogPackage current, IReadOnlyList<string>? errors = null)
    {
        var existingById = current.Entries.ToDictionary(static e => e.Id, StringComparer.OrdinalIgnoreCase);
        int added = 0, updated = 0, unchanged = 0;
        // An entry whose Id is new counts as added. Otherwise it counts as unchanged when its
        // JSON, serialized with CatalogCodec.Json, equals that of the existing entry, and as
        // updated when the two differ.
        foreach (var entry in entries)
            if (!existingById.TryGetValue(entry.Id, out var existing)) added++;
            else if (JsonSerializer.Serialize(entry, CatalogCodec.Json) == JsonSerializer.Serialize(existing, CatalogCodec.Json)) unchanged++;
            else updated++;
        // The package revision the counts were computed against is stored in the preview.
        return new(entries, errors ?? [], added, updated, unchanged, current.Revision);
    }
    public static void WriteWorkbook(string path, IEnumerable<CompatibilityEntry> entries)
    {
        using var book = new XLWorkbook(); var sheet = book.AddWorksheet("Uyumluluk");
        for (var c = 0; c < Fields.Length; c++) sheet.Cell(1, c + 1).Value = Fields[c].Aliases.Split('|')[0];
        // Values are written in the Fields order starting on row 2, under the header row.
        var row = 2; foreach (var e in entries) { var values = Values(e); for (var c = 0; c < Fields.Length; c++) sheet.Cell(row, c + 1).Value = values[Fields[c].Key]; row++; }
        sheet.Row(1).Style.Font.Bold = true; sheet.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#164E63"); sheet.Row(1).Style.Font.FontColor = XLColor.White;
        // The header row is frozen, an autofilter is placed over the used range, and the Models
        // and Conditions columns are widened for their long text.
        sheet.SheetView.FreezeRows(1); sheet.Columns().Width = 24; sheet.Column(5).Width = 70; sheet.Column(10).Width = 65; sheet.RangeUsed()?.SetAutoFilter(); book.SaveAs(path);
    }
}
