/*
 * Turns a panic log into an analyzed result and a report, whether the log comes from a file path,
 * an image run through OCR, or raw text. Each entry point ends in AnalyzeText, which first unwraps
 * text that is itself one of this service's reports. It then merges a resolved parser's fields
 * with a plain-text parser's, runs the rule analyzer and a signal-count fallback for uncategorized
 * results, and builds the report. File input is decoded by trying several encodings and keeping
 * the highest-scoring one, then normalized for spaced-out, escaped or quote-wrapped JSON.
 */
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicAnalyzerService
{
    /// <summary>
    /// Helpers are created per analyzer instance and reused by every call on it; the report service
    /// also builds the report for OCR-error results.
    /// </summary>
    private readonly ApplePanicParserResolver _resolver = new();
    private readonly ApplePanicRuleAnalyzerService _ruleAnalyzer = new();
    private readonly ApplePanicReportService _reportService = new();
    private readonly ApplePanicImageOcrService _imageOcrService = new();

    public ApplePanicParseResult AnalyzeFile(string filePath)
    {
        // A missing or empty path still gets analyzed: ReadAndNormalize returns an empty string,
        // so the caller receives a normal result built from no text rather than an exception.
        var fileName = Path.GetFileName(filePath) ?? string.Empty;
        var text = ReadAndNormalize(filePath);
        return AnalyzeText(fileName, text);
    }

    public Task<ApplePanicParseResult> AnalyzeFileAsync(string filePath)
    {
        // Runs the whole synchronous pipeline, including the file read, on a thread-pool thread.
        return Task.Run(() => AnalyzeFile(filePath));
    }

    public async Task<ApplePanicParseResult> AnalyzeImageAsync(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return BuildImageErrorResult(imagePath, "Resim dosya yolu bos.");
        }

        var ocrResult = await _imageOcrService.ExtractTextAsync(imagePath);
        if (!ocrResult.Success)
        {
            // An OCR failure produces a complete result with category "OCR Error" and a built
            // report, so callers never receive null.
            return BuildImageErrorResult(imagePath, ocrResult.ErrorMessage);
        }

        var fileName = Path.GetFileName(imagePath) ?? string.Empty;
        return AnalyzeText(fileName, ocrResult.ExtractedText);
    }

    public ApplePanicParseResult AnalyzeText(string sourceName, string rawText)
    {
        // sourceName may be a full path; only the file name is kept and its extension decides
        // whether the input counts as image-derived.
        var fileName = Path.GetFileName(sourceName) ?? string.Empty;
        var normalized = NormalizeText(rawText ?? string.Empty).Trim();
        var isImageDerived = IsImageFile(fileName);

        // Input that is one of this service's own reports is detected by its fixed title. Only the
        // section after the "Ham Log" heading is re-parsed, and its header is read for
        // image-origin markers.
        if (normalized.StartsWith("Apple Panic Analyzer Raporu", StringComparison.Ordinal))
        {
            var rawLogHeaderMatch = Regex.Match(normalized, @"(?m)^Ham Log\n-+\n", RegexOptions.CultureInvariant);
            // The header is the text before the "Ham Log" heading, capped at 5000 characters, so a
            // missing heading on a long report scans only the first 5000.
            var headerText = normalized.Substring(0, Math.Min(rawLogHeaderMatch.Success ? rawLogHeaderMatch.Index : normalized.Length, 5000));
            var imageFileNameMatch = Regex.Match(headerText, @"(?m)^Dosya Adi:\s*(?<name>[^\n]+)", RegexOptions.CultureInvariant);
            isImageDerived |= imageFileNameMatch.Success && IsImageFile(imageFileNameMatch.Groups["name"].Value.Trim());
            isImageDerived |= headerText.Contains("Girdi Kaynagi: Gorsel / OCR", StringComparison.Ordinal);

            // A saved report of a failed OCR run is turned back into an error result, reusing its
            // stored message when the "Girdi Hatasi:" line is present.
            if (headerText.Contains("Girdi Durumu: OCR Basarisiz", StringComparison.Ordinal))
            {
                var ocrErrorMatch = Regex.Match(headerText, @"(?m)^Girdi Hatasi: (?<message>[^\n]+)");
                return BuildImageErrorResult(fileName, ocrErrorMatch.Success ? ocrErrorMatch.Groups["message"].Value.Trim() : "OCR basarisiz; metin cikarilamadi.");
            }

            // Without a raw-log section, nothing of the report is re-parsed and the parsers see
            // empty text.
            normalized = rawLogHeaderMatch.Success
                ? normalized[(rawLogHeaderMatch.Index + rawLogHeaderMatch.Length)..]
                : string.Empty;
        }

        // The resolver picks a format-specific parser from the name and content. The plain-text
        // parser always runs too, and ??= only fills fields the first parser left null.
        var parseResult = _resolver.Resolve(sourceName ?? fileName, normalized).Parse(fileName, normalized);
        var textParser = new AppleTextPanicParser().Parse(fileName, normalized);

        parseResult.ProductModel ??= textParser.ProductModel;
        // The fixed model identifier checked by IsLikelyOcrModelSlip is replaced whenever the text
        // parser found any non-blank model.
        if (IsLikelyOcrModelSlip(parseResult.ProductModel) && !string.IsNullOrWhiteSpace(textParser.ProductModel))
        {
            parseResult.ProductModel = textParser.ProductModel;
        }

        parseResult.Timestamp ??= textParser.Timestamp;
        parseResult.IncidentId ??= textParser.IncidentId;
        parseResult.PanicString ??= textParser.PanicString;
        parseResult.PanicType ??= textParser.PanicType;
        parseResult.RawText = normalized;

        // RawText is temporarily cut at the first process, stackshot or binary-image section. The
        // rule analyzer and ApplySignalFallback then see only the leading panic text, not large
        // trailing dumps.
        var firstJsonishSectionMatch = System.Text.RegularExpressions.Regex.Match(
            normalized,
            @"""(?:processByPid|stackshot|binaryImages|usedImages)""\s*:|(?m)^\s*\*\*\s*Stackshot\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (firstJsonishSectionMatch.Success)
        {
            parseResult.RawText = normalized[..firstJsonishSectionMatch.Index];
        }

        // For JSON-shaped input (starting with { or [) that has those sections but no panicString,
        // panic-string or panic_string key, any panic string picked up by the parsers is cleared
        // before analysis.
        if (firstJsonishSectionMatch.Success &&
            (normalized.StartsWith('{') || normalized.StartsWith('[')) &&
            !System.Text.RegularExpressions.Regex.IsMatch(
                normalized,
                @"""panic(?:String|-string|_string)""\s*:",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            parseResult.PanicString = null;
        }
        parseResult.Analysis = _ruleAnalyzer.Analyze(parseResult);
        ApplySignalFallback(parseResult);
        // The full normalized text is restored after analysis, so the stored result and report
        // keep everything, including the sections cut above.
        parseResult.RawText = normalized;
        parseResult.IsImageDerived = isImageDerived;
        parseResult.Report = _reportService.BuildReport(parseResult);
        return parseResult;
    }

    private static bool IsImageFile(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".bmp";
    }

    /// <summary>
    /// Returns empty for a blank or nonexistent path. A byte-order-mark character left by decoding
    /// is removed before normalization.
    /// </summary>
    private static string ReadAndNormalize(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return string.Empty;
        }

        var bytes = File.ReadAllBytes(filePath);
        var text = DecodeBestEffort(bytes)?.Replace("\uFEFF", string.Empty) ?? string.Empty;
        return NormalizeText(text).Trim();
    }

    private static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Null characters are dropped and every CRLF or lone CR becomes LF, so later steps only
        // need to handle '\n'.
        var normalized = text.Replace("\0", string.Empty, StringComparison.Ordinal).Replace("\r\n", "\n").Replace('\r', '\n');

        if (LooksLikeArtificiallySpacedJson(normalized))
        {
            normalized = CollapseArtificialSpacing(normalized);
        }

        // Literal backslash escapes such as the two characters \ and n become real newlines or
        // tabs, so escaped logs split into lines like normal ones.
        if (normalized.Contains("\\n", StringComparison.Ordinal) || normalized.Contains("\\r", StringComparison.Ordinal))
        {
            normalized = normalized
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal)
                .Replace("\\t", "\t", StringComparison.Ordinal);
        }

        // A whole log wrapped in one JSON string literal loses its outer quotes, and the common
        // escapes are undone.
        if (LooksLikeWrappedJsonString(normalized))
        {
            normalized = normalized.Trim();
            normalized = normalized[1..^1];
            normalized = normalized
                .Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal)
                .Replace("\\/", "/", StringComparison.Ordinal)
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal);
        }

        // Each triple newline is shortened to a double one in a single pass.
        normalized = normalized.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        return normalized;
    }

    private static string? DecodeBestEffort(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return string.Empty;
        }

        var candidates = new List<string>();

        // Every encoding that decodes without throwing becomes a candidate, and the
        // highest-scoring text wins. Ties keep the earlier encoding in this list because
        // OrderByDescending is a stable sort.
        foreach (var encoding in new[] { System.Text.Encoding.UTF8, System.Text.Encoding.Unicode, System.Text.Encoding.BigEndianUnicode, System.Text.Encoding.Default })
        {
            try
            {
                candidates.Add(encoding.GetString(bytes));
            }
            catch
            {
            }
        }

        if (candidates.Count == 0)
        {
            return string.Empty;
        }

        return candidates
            .OrderByDescending(ScoreDecodedText)
            .First();
    }

    /// <summary>
    /// Higher means more plausible. For example, a 1000-character UTF-16 ASCII log read as UTF-8
    /// yields about 1000 '\0' characters, scoring around −20000 plus 40. The same bytes read as
    /// Unicode with one panicString and one incident_id score 60 + 40 + 1000/50 = 120.
    /// </summary>
    private static int ScoreDecodedText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return int.MinValue;
        }

        var score = 0;
        var zeroLikeCount = text.Count(ch => ch == '\0');
        score -= zeroLikeCount * 20;
        score += CountSignal(text, "panicString") * 60;
        score += CountSignal(text, "panic(cpu") * 60;
        score += CountSignal(text, "incident_id") * 40;
        score += CountSignal(text, "bug_type") * 40;
        score += CountSignal(text, "\"product\"") * 10;
        score += CountSignal(text, "\"kernel\"") * 10;
        // Adds one point per 50 printable characters (newlines, CR and tab count as printable), so
        // longer clean text edges out shorter text.
        score += text.Count(ch => !char.IsControl(ch) || ch == '\r' || ch == '\n' || ch == '\t') / 50;
        return score;
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive occurrences. Searching "aaaa" for "aa" gives 2
    /// because the index jumps past each match.
    /// </summary>
    private static int CountSignal(string text, string value)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var count = 0;
        var index = 0;
        while (index >= 0 && index < text.Length)
        {
            index = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                break;
            }

            count++;
            index += value.Length;
        }

        return count;
    }

    /// <summary>
    /// Detects text where a space sits between every character, as when UTF-16 bytes are read byte
    /// by byte, by looking for one of three spaced-out JSON keys.
    /// </summary>
    private static bool LooksLikeArtificiallySpacedJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.IndexOf("\" p a n i c S t r i n g \"", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("\" b u g _ t y p e \"", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("\" i n c i d e n t _ i d \"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string CollapseArtificialSpacing(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text;
        while (normalized.Contains("   ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("   ", "\u0001", StringComparison.Ordinal);
        }

        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", "\u0001", StringComparison.Ordinal);
        }

        normalized = normalized.Replace(" ", string.Empty, StringComparison.Ordinal);
        normalized = normalized.Replace("\u0001", " ", StringComparison.Ordinal);
        return normalized;
    }

    private static bool LooksLikeWrappedJsonString(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // At least four characters, enclosed in double quotes, and containing an escape or a known
        // key, so an ordinary quoted word is not unwrapped.
        if (trimmed.Length < 4 || trimmed[0] != '"' || trimmed[^1] != '"')
        {
            return false;
        }

        return trimmed.Contains("\\n", StringComparison.Ordinal) ||
               trimmed.Contains("\\\"", StringComparison.Ordinal) ||
               trimmed.Contains("panicString", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains("incident_id", StringComparison.OrdinalIgnoreCase);
    }

    private ApplePanicParseResult BuildImageErrorResult(string imagePath, string errorMessage)
    {
        // A blank message falls back to a fixed default for both InputError and the summary;
        // confidence is set to 0 and "Low".
        var result = new ApplePanicParseResult
        {
            FileName = Path.GetFileName(imagePath) ?? string.Empty,
            IsImageDerived = true,
            InputError = string.IsNullOrWhiteSpace(errorMessage) ? "Resim panic analizi tamamlanamadi." : errorMessage.Trim(),
            RawText = string.Empty,
            Analysis = new ApplePanicAnalysisResult
            {
                Category = "OCR Error",
                Summary = string.IsNullOrWhiteSpace(errorMessage) ? "Resim panic analizi tamamlanamadi." : errorMessage.Trim(),
                ConfidenceScore = 0,
                ConfidenceLevel = "Low"
            }
        };
        result.Report = _reportService.BuildReport(result);
        return result;
    }

    /// <summary>
    /// Runs only when the rules returned "Unknown". It then needs a panic anchor plus either a
    /// direct sensor reset code or at least three distinct signal groups. For example, "panic(cpu",
    /// "SMC PANIC", "i2c_err" and "rtkit" give three groups and yield Medium with a score of at
    /// least 55.
    /// </summary>
    private void ApplySignalFallback(ApplePanicParseResult parseResult)
    {
        if (parseResult == null)
        {
            return;
        }

        // Ensures Analysis exists so the category check and later writes cannot hit null.
        parseResult.Analysis ??= new ApplePanicAnalysisResult();
        if (!string.Equals(parseResult.Analysis.Category, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var evidenceLines = ExtractImageSignalEvidence(parseResult.RawText);
        var classifiedSignalCount = CountImageSignalGroups(parseResult.RawText);
        var hasDirectSmcSignals = HasSensorResetCode(parseResult.RawText);
        if (!HasImagePanicAnchor(parseResult.RawText) || classifiedSignalCount < 3 && !hasDirectSmcSignals)
        {
            return;
        }

        parseResult.Analysis.Category = "SMC / Sensor / I2C Bus Panic";
        parseResult.Analysis.Summary = "Panic sinyalleri ile SMC / Sensor / I2C bus paternine baglandi.";
        // Keeps at most the first five matching lines in text order; the score only ever rises.
        parseResult.Analysis.EvidenceLines = evidenceLines.Take(5).ToList();
        parseResult.Analysis.ConfidenceScore = Math.Max(parseResult.Analysis.ConfidenceScore, hasDirectSmcSignals ? 72 : 55);
        parseResult.Analysis.ConfidenceLevel = hasDirectSmcSignals ? "High" : "Medium";
    }

    private static bool IsLikelyOcrModelSlip(string? model)
    {
        return string.Equals(model?.Trim(), "iPhone17,9", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any one of these four markers, matched case-insensitively, is enough to treat the text as a
    /// panic.
    /// </summary>
    private static bool HasImagePanicAnchor(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Contains("panicString", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("panic(cpu", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("SMC PANIC", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("SMC BSC", StringComparison.OrdinalIgnoreCase);
    }

    private static int CountImageSignalGroups(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        string[][] signalGroups =
        {
            new[] { "smc panic", "smc bsc" },
            new[] { "sensor array", "taop", "taoc", "taoi" },
            new[] { "i2c_err", "i2c" },
            new[] { "target.cpp", "target/" },
            new[] { "rtkit" }
        };

        // Each group counts at most once, so "i2c_err" and "i2c" together still add one; the
        // result ranges from 0 to 5.
        return signalGroups.Count(group =>
            group.Any(signal => text.Contains(signal, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool HasSensorResetCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Requires "sensor array" together with either of two fixed code strings, matched
        // case-insensitively anywhere in the text.
        return text.Contains("sensor array", StringComparison.OrdinalIgnoreCase) &&
               (text.Contains("524288", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("0x80000", StringComparison.OrdinalIgnoreCase));
    }

    private static List<string> ExtractImageSignalEvidence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new List<string>();
        }

        var lines = text
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // The bare "smc" pattern matches any line mentioning it, so this list accepts more lines
        // than the group counts above.
        string[] signalPatterns =
        {
            "smc panic", "smc bsc", "sensor array", "target.cpp", "target/",
            "i2c_err", "i2c", "taop", "taoc", "taoi", "panic(cpu", "rtkit", "smc"
        };

        var evidence = new List<string>();
        foreach (var line in lines)
        {
            // Lines are kept in input order, and case-insensitive duplicates after trimming are
            // kept once.
            if (signalPatterns.Any(pattern => line.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0) &&
                !evidence.Contains(line, StringComparer.OrdinalIgnoreCase))
            {
                evidence.Add(line);
            }
        }

        return evidence;
    }
}
