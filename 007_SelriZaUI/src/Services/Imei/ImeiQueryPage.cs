/*
 * Runs IMEI lookups on the turkiye.gov.tr query page through browser scripts and keeps a
 * tab-separated history of the results. ImeiQueryPage checks URLs and IMEIs and builds
 * Luhn-completed IMEI sequences. It also supplies the scripts that read the page, fill in the IMEI
 * and a typed captcha code, and submit. The snapshot script's JSON goes through ReadSnapshot into
 * an ImeiPageSnapshot, and ReadResult turns that into an ImeiQueryResult only when the returned
 * IMEI matches the one queried. ImeiQueryHistoryStore appends such results to a text file and
 * reads them back newest first, serializing both operations on one static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SelriZa.UI.Services.Imei;

/// <summary>Sorgulanan IMEI'nin sonucu ve sorgu zamanı.</summary>
public sealed record ImeiQueryHistoryEntry(
    DateTimeOffset QueriedAt,
    string Imei,
    string Status,
    string Source,
    string ServiceDate,
    string BrandModel)
{
    /// <summary>Kaydı sorgu sonucuna dönüştürür.</summary>
    public ImeiQueryResult ToResult() => new(Imei, Status, Source, ServiceDate, BrandModel);
    /// <summary>
    /// Converts to local time and formats with the current culture, so the same entry can look
    /// different on another machine; the file itself stores the offset form given by DateFormat.
    /// </summary>
    public string QueriedAtText => QueriedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss",
        CultureInfo.CurrentCulture);
}

/// <summary>Masaüstündeki TXT dosyasına her sonucu yan yana birleşmeden ekler.</summary>
public sealed class ImeiQueryHistoryStore
{
    /// <summary>
    /// Must be the first line of the file; both methods refuse a file that starts differently, and
    /// its six tab-separated columns set the field count ReadAsync expects.
    /// </summary>
    private const string Header = "Sorgu Zamanı\tIMEI\tKayıt Durumu\tKaynak\tSorgu Tarihi\tMarka / Model";
    /// <summary>
    /// Includes the UTC offset so that TryParseExact in ReadAsync restores the same instant
    /// AppendAsync wrote.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss zzz";
    /// <summary>
    /// UTF-8 without a byte-order mark, so a new file begins directly with the header text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// Static, so appends and reads from every store instance in this process run one at a time; it
    /// does not coordinate with other processes.
    /// </summary>
    private static readonly SemaphoreSlim FileGate = new(1, 1);

    public string FilePath { get; }

    /// <param name="filePath">Yazılabilir hedef. Verilmezse Windows masaüstünde EVVARA Backup klasörünü kullanır.</param>
    public ImeiQueryHistoryStore(string? filePath = null)
    {
        // Resolved to an absolute path once; with no argument it points at a fixed file under the
        // current user's desktop.
        FilePath = Path.GetFullPath(filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "EVVARA Backup", "Sorgulanan_IMEIler.txt"));
    }

    public async Task AppendAsync(
        ImeiQueryResult result,
        DateTimeOffset? queriedAt = null)
    {
        // Rejects a result whose IMEI is not 15 digits after trimming, or whose status is blank,
        // before the file is touched.
        if (!ImeiQueryPage.TryNormalizeImei(result.Imei, out var imei) || string.IsNullOrWhiteSpace(result.Status))
            throw new ArgumentException("Sorgu kaydının IMEI veya durum bilgisi eksik.");

        // Clean strips tabs and line breaks from each text field so a value cannot add a column or
        // split the record; the timestamp uses the invariant culture for a stable form.
        var line = string.Join('\t',
            (queriedAt ?? DateTimeOffset.Now).ToString(DateFormat, CultureInfo.InvariantCulture),
            result.Imei,
            Clean(result.Status),
            Clean(result.Source),
            Clean(result.QueryDate),
            Clean(result.BrandModel));

        await FileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // OpenOrCreate keeps existing content, and FileShare.Read lets others read the file
            // but not write to it during the append.
            await using var file = new FileStream(
                FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read,
                4096, FileOptions.Asynchronous);
            // An empty file gets the header first; a non-empty one must already start with it.
            var empty = file.Length == 0;
            if (!empty)
            {
                // leaveOpen keeps the FileStream usable after the reader is disposed, and BOM
                // detection skips a byte-order mark if one is present.
                using var reader = new StreamReader(file, Utf8, true, 4096, true);
                // Refuses to append to a file whose first line is not Header, which leaves
                // unrecognised content untouched.
                if (await reader.ReadLineAsync().ConfigureAwait(false) != Header)
                    throw new IOException("Mevcut IMEI TXT dosyasının biçimi tanınmıyor; üzerine yazılmadı.");
            }

            // The reader's buffered read moved the position, so seek to the end before anything is
            // written.
            file.Seek(0, SeekOrigin.End);
            await using var writer = new StreamWriter(file, Utf8, 4096, true);
            if (empty)
                await writer.WriteLineAsync(Header).ConfigureAwait(false);
            else
            {
                // Reads the final byte; if the file does not end in a line feed, a line break is
                // written first so the new record starts on its own line. The writer holds no
                // buffered text yet, so these seeks lose nothing.
                file.Seek(-1, SeekOrigin.End);
                var last = file.ReadByte();
                file.Seek(0, SeekOrigin.End);
                if (last != '\n')
                    await writer.WriteLineAsync().ConfigureAwait(false);
            }
            await writer.WriteLineAsync(line).ConfigureAwait(false);
            // Pushes the record to the file while the lock is still held.
            await writer.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Returns the well-formed lines after the header with the last appended first; a missing or
    /// empty file yields an empty list, and a different header throws IOException.
    /// </summary>
    public async Task<IReadOnlyList<ImeiQueryHistoryEntry>> ReadAsync()
    {
        await FileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath)) return Array.Empty<ImeiQueryHistoryEntry>();
            // FileShare.ReadWrite allows the open to succeed even while another handle has the
            // file open for writing.
            await using var stream = new FileStream(
                FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                4096, FileOptions.Asynchronous);
            using var reader = new StreamReader(stream, Utf8, true);
            var header = await reader.ReadLineAsync().ConfigureAwait(false);
            if (header is null)
                return Array.Empty<ImeiQueryHistoryEntry>();
            if (header != Header)
                throw new IOException("IMEI TXT dosyasının biçimi tanınmıyor.");

            List<ImeiQueryHistoryEntry> entries = [];
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } raw)
            {
                var values = raw.Split('\t');
                // A line that does not split into exactly six fields, or whose time, IMEI or
                // status fails parsing or validation, is skipped instead of failing the whole
                // read.
                if (values.Length != 6 ||
                    !DateTimeOffset.TryParseExact(values[0], DateFormat,
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var queriedAt) ||
                    !ImeiQueryPage.TryNormalizeImei(values[1], out var imei) ||
                    string.IsNullOrWhiteSpace(values[2])) continue;
                // Stores the trimmed IMEI from TryNormalizeImei, not the raw column text.
                entries.Add(new(queriedAt, imei, values[2], values[3], values[4], values[5]));
            }
            // Records are appended in query order, so reversing puts the latest query first.
            entries.Reverse();
            return entries;
        }
        finally
        {
            FileGate.Release();
        }
    }

    /// <summary>
    /// Null becomes empty, each tab, CR and LF becomes a space, and the ends are trimmed; for
    /// example "OK\tyes" is stored as "OK yes".
    /// </summary>
    private static string Clean(string value) => (value ?? string.Empty)
        .Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>Sayfanın güvenilen DOM okumalarından oluşan, denetlenebilir özet kopyası.</summary>
public sealed class ImeiPageSnapshot
{
    public bool HasForm { get; set; }
    public bool HasCaptcha { get; set; }
    public bool HasResult { get; set; }
    /// <summary>
    /// Maps each dt label in the result container to the text of the dd that follows it, as
    /// collected by SnapshotScript.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = new();
    /// <summary>
    /// Visible error texts from the page; ReadSnapshot rejects JSON in which this or Fields is
    /// null.
    /// </summary>
    public string[] Errors { get; set; } = Array.Empty<string>();
}

/// <summary>Resmî sayfadan okunan IMEI sorgu sonucu.</summary>
public sealed record ImeiQueryResult(
    string Imei, string Status, string Source, string QueryDate, string BrandModel);

/// <summary>Görselin gerçek boyutlarıyla okunan, yerel önizlemeye hazır PNG verisi.</summary>
public sealed class ImeiCaptchaImage
{
    /// <summary>
    /// Takes the state key from CaptchaImageScript (ready, loading or unsupported); the script
    /// sends dataUrl only with ready.
    /// </summary>
    public string State { get; set; } = string.Empty;
    public string DataUrl { get; set; } = string.Empty;
}

/// <summary>Resmî IMEI sorgulama sayfasının erişim ve veri doğrulama kuralları.</summary>
public static class ImeiQueryPage
{
    public const string OfficialUrl = "https://www.turkiye.gov.tr/imei-sorgulama";
    /// <summary>
    /// Upper bound on how many IMEIs CreateSequence produces in one call.
    /// </summary>
    public const int MaxSequenceCount = 1000;

    public static bool IsAllowedUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
        string.Equals(uri.Host, "www.turkiye.gov.tr", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(uri.AbsolutePath.TrimEnd('/'), "/imei-sorgulama", StringComparison.Ordinal);

    /// <summary>
    /// Trims and requires exactly 15 ASCII digits; the trimmed text is returned in imei even when
    /// the check fails.
    /// </summary>
    public static bool TryNormalizeImei(string? input, out string imei)
    {
        imei = (input ?? string.Empty).Trim();
        return imei.Length == 15 && imei.All(c => c is >= '0' and <= '9');
    }

    /// <summary>
    /// Appends a Luhn check digit to exactly 14 digits, so a full 15-digit input returns false.
    /// Digits at odd zero-based positions are doubled, with 9 subtracted above 9. Example:
    /// 00000000000001 gives a sum of 2 and a check digit of (10 - 2) % 10 = 8, producing
    /// 000000000000018. For all zeros the outer % 10 turns 10 into 0.
    /// </summary>
    public static bool TryCompleteImei(string? input, out string imei)
    {
        var value = (input ?? string.Empty).Trim();
        imei = string.Empty;
        if (value.Length != 14 || value.Any(c => c is < '0' or > '9')) return false;
        var sum = 0;
        for (var index = 0; index < value.Length; index++)
        {
            var digit = value[index] - '0';
            if (index % 2 == 1)
            {
                digit *= 2;
                if (digit > 9) digit -= 9;
            }
            sum += digit;
        }

        imei = string.Concat(value, (char)('0' + (10 - sum % 10) % 10));
        return true;
    }

    /// <summary>İlk 14 rakamdan sınırlı, denetim rakamı hesaplanmış dizi üretir.</summary>
    public static IReadOnlyList<string> CreateSequence(string? input, int count)
    {
        if (!TryCompleteImei(input, out var first))
            throw new ArgumentException("Başlangıç için IMEI'nin ilk 14 rakamını girin.");
        if (count is < 1 or > MaxSequenceCount)
            throw new ArgumentOutOfRangeException(nameof(count), $"Adet 1 ile {MaxSequenceCount} arasında olmalı.");
        // Treats the 14-digit body as a number; the limit is the largest 14-digit value, so no
        // item in the range needs a fifteenth digit before its check digit.
        var root = ulong.Parse(first[..14], NumberStyles.None, CultureInfo.InvariantCulture);
        if (root + (ulong)count - 1 > 99_999_999_999_999)
            throw new ArgumentException("Liste 14 haneli başlangıç sınırını aşıyor. Adedi azaltın.");
        // D14 pads with leading zeros so each body keeps 14 digits; a start of 00000000000009 with
        // count 2 gives the bodies ...09 and ...10, each completed by TryCompleteImei, which
        // always succeeds on these.
        return Enumerable.Range(0, count)
            .Select(i => (root + (uint)i).ToString(
                string.Concat("D", 14.ToString(CultureInfo.InvariantCulture)),
                CultureInfo.InvariantCulture))
            .Select(value =>
            {
                TryCompleteImei(value, out var imei);
                return imei;
            })
            .ToArray();
    }

    /// <summary>
    /// Case-insensitive matching lets the camelCase keys from SnapshotScript bind to the
    /// properties; a JSON null document, or null fields or errors, raises FormatException.
    /// </summary>
    public static ImeiPageSnapshot ReadSnapshot(string json)
        => JsonSerializer.Deserialize<ImeiPageSnapshot>(
            json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) is { Fields: not null, Errors: not null } snapshot
            ? snapshot
            : throw new FormatException("Resmî sayfa bilgileri okunamadı.");

    /// <summary>Alanları dil bağımsız sıralı anahtarla okur. Bilinen her alan en çok bir kez okunabilir.</summary>
    public static ImeiQueryResult? ReadResult(ImeiPageSnapshot snapshot, string expectedImei)
    {
        // Returns null when the page shows no result; every other failure below throws
        // FormatException.
        if (!snapshot.HasResult) return null;
        if (!TryNormalizeImei(expectedImei, out var expected))
            throw new FormatException("Sorgulanan IMEI geçersiz.");
        // Keys by NormalizeLabel, so two page labels that differ only in case, accents, spaces or
        // punctuation count as a duplicate.
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        foreach (var field in snapshot.Fields)
            if (!fields.TryAdd(NormalizeLabel(field.Key), (field.Value ?? string.Empty).Trim()))
                throw new FormatException("Resmî sayfada tekrarlanan sonuç alanı var.");
        // Looks up every alias of one field: blank values are ignored, the same value under two
        // aliases counts once, two different values throw, and no value gives an empty string.
        string Only(string[] labels)
        {
            var values = labels.Select(NormalizeLabel).Distinct().Where(fields.ContainsKey)
                .Select(k => fields[k]).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToArray();
            return values.Length > 1
                ? throw new FormatException("Resmî sayfadaki sonuç alanları birbiriyle uyuşmuyor.")
                : values.FirstOrDefault() ?? string.Empty;
        }
        // The page must echo exactly the IMEI that was queried; otherwise the result is discarded.
        if (!TryNormalizeImei(Only(["IMEI", "IMEI No", "IMEI Numarası"]), out var resultImei) ||
            resultImei != expected) throw new FormatException("Dönen IMEI sorgulanan numarayla eşleşmiyor. Sonuç aktarılmadı.");
        // Status is required, while source, date and brand/model may be empty.
        var status = Only(["Durum", "Kayıt Durumu"]);
        if (string.IsNullOrWhiteSpace(status)) throw new FormatException("Resmî sonuçtaki durum alanı okunamadı.");
        return new(resultImei, status,
            Only(["Kaynak"]),
            Only(["Sorgu Tarihi", "Sorgulama Tarihi"]),
            Only(["Marka/Model", "Marka Model", "Marka ve Model"]));
    }

    /// <summary>
    /// Decomposes with FormD, drops combining marks and anything that is not a letter or digit, and
    /// lower-cases, mapping dotless ı to i. Example: "Kayıt Durumu" becomes kayitdurumu, and both
    /// "Marka/Model" and "Marka Model" become markamodel.
    /// </summary>
    private static string NormalizeLabel(string value)
    {
        var result = new StringBuilder();
        var normalized = value.Normalize(NormalizationForm.FormD);
        for (var index = 0; index < normalized.Length; index++)
        {
            var character = normalized[index];
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(character))
                result.Append(character == 'ı' ? 'i' : char.ToLowerInvariant(character));
        }
        return result.ToString();
    }

    /// <summary>
    /// Returns an object shaped like ImeiPageSnapshot. A label that appears twice ends the scan
    /// with hasResult true, empty fields and one error, and ReadResult then fails on the missing
    /// IMEI. An element counts as visible only if it has layout boxes.
    /// </summary>
    public const string SnapshotScript = """
(() => {
    const visible = el => !!el && el.getClientRects().length > 0;
    const text = el => (el?.innerText || el?.textContent || '').trim();
    const result = document.querySelector('.resultContainer, #resultContainer');
    const fields = {};
    if (result) {
        for (const dt of result.querySelectorAll('dt')) {
            const dd = dt.nextElementSibling;
            if (dd?.tagName === 'DD') {
                const label = text(dt);
                if (Object.prototype.hasOwnProperty.call(fields, label))
                    return { hasForm: false, hasCaptcha: false, hasResult: true, fields: {}, errors: ['Tekrarlanan sonuç alanı.'] };
                fields[label] = text(dd);
            }
        }
    }
    const captcha = Array.from(document.querySelectorAll(
        'img.captchaImage, img[src*="captcha" i], input[name="captcha_name"], input[name="captcha"], input[id*="captcha" i]:not([type="hidden"]), .g-recaptcha, .h-captcha, .cf-turnstile, iframe[src*="recaptcha"], iframe[src*="hcaptcha"]'
    )).some(visible);
    const errors = Array.from(document.querySelectorAll(
        '.errorContainer, .errorMessage, .fieldError, .alert-danger, .warningContainer'
    )).filter(visible).map(text).filter(Boolean);
    return { hasForm: !!document.querySelector('form[name="mainForm"] #txtImei'),
        hasCaptcha: captcha, hasResult: !!result && visible(result), fields, errors };
})()
""";

    /// <summary>
    /// Clicks the main form's submit control and reports whether one was found.
    /// </summary>
    public const string SubmitScript = """
(() => {
    const form = document.querySelector('form[name="mainForm"]');
    const button = form?.querySelector('input[type="submit"], button[type="submit"]');
    if (!button) return false;
    button.click();
    return true;
})()
""";

    /// <summary>
    /// Reports loading until the image has decoded, and unsupported when the input or image is
    /// missing, the image exceeds 1024×512, or the canvas export throws (as browsers do for a
    /// cross-origin image); otherwise returns the image as a PNG data URL at its natural size.
    /// </summary>
    public const string CaptchaImageScript = """
(() => {
    const visible = el => !!el && el.getClientRects().length > 0;
    const form = document.querySelector('form[name="mainForm"]');
    const input = Array.from(form?.querySelectorAll('input[name="captcha_name"], input[name="captcha"], input[id*="captcha" i]:not([type="hidden"])') || []).find(visible);
    const image = Array.from(document.querySelectorAll('img.captchaImage, img[src*="captcha" i], img[id*="captcha" i]')).find(visible);
    if (!input || !image) return { state: 'unsupported' };
    if (!image.complete || !image.naturalWidth) return { state: 'loading' };
    if (image.naturalWidth > 1024 || image.naturalHeight > 512) return { state: 'unsupported' };
    try {
        const canvas = document.createElement('canvas');
        canvas.width = image.naturalWidth; canvas.height = image.naturalHeight;
        canvas.getContext('2d').drawImage(image, 0, 0);
        return { state: 'ready', dataUrl: canvas.toDataURL('image/png') };
    } catch (_) { return { state: 'unsupported' }; }
})()
""";

    /// <summary>
    /// Returns true only if the click changed the image src synchronously, so a handler that swaps
    /// the image later is reported as false.
    /// </summary>
    public const string RefreshCaptchaScript = """
(() => {
    const image = Array.from(document.querySelectorAll('img.captchaImage'))
        .find(el => el.getClientRects().length > 0);
    if (!image) return false;
    const previous = image.src;
    image.click();
    return image.src !== previous;
})()
""";

    /// <summary>
    /// Validates first, then JsonSerializer.Serialize turns the IMEI into a quoted string literal
    /// that replaces the IMEI_VALUE token. The input and change events let page listeners see the
    /// new value.
    /// </summary>
    public static string FillImeiScript(string imei)
    {
        if (!TryNormalizeImei(imei, out var value))
            throw new ArgumentException("IMEI 15 rakam olmalı.", nameof(imei));
        return """
(() => {
    const input = document.querySelector('form[name="mainForm"] #txtImei');
    if (!input) return false;
    input.value = IMEI_VALUE;
    input.dispatchEvent(new Event('input', { bubbles: true }));
    input.dispatchEvent(new Event('change', { bubbles: true }));
    return true;
})()
""".Replace("IMEI_VALUE", JsonSerializer.Serialize(value), StringComparison.Ordinal);
    }

    public static string FillCaptchaScript(string code)
    {
        // The trimmed code must be 1 to 32 characters; it is embedded as a JSON string literal, so
        // any quotes or backslashes in it stay part of the value.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length > 32)
            throw new ArgumentException("Görseldeki güvenlik kodunu girin.");
        return """
(() => {
    const form = document.querySelector('form[name="mainForm"]');
    const input = Array.from(form?.querySelectorAll('input[name="captcha_name"], input[name="captcha"], input[id*="captcha" i]:not([type="hidden"])') || [])
        .find(el => el.getClientRects().length > 0);
    if (!input) return false;
    input.value = HUMAN_CODE;
    input.dispatchEvent(new Event('input', { bubbles: true }));
    input.dispatchEvent(new Event('change', { bubbles: true }));
    return true;
})()
""".Replace("HUMAN_CODE", JsonSerializer.Serialize(code.Trim()), StringComparison.Ordinal);
    }
}
