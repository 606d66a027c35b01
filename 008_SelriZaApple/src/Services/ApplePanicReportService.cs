/*
 * Turns a parsed Apple panic log into a short service summary, a detailed text report, a JSON
 * export and a suggested export file name. BuildReport chooses one next-step sentence and passes
 * it into both text builders, so the report object and both texts always carry the same step. The
 * step is chosen in this order: the input-error notice, then a gyroscope part-candidate special
 * case, then a lookup by category. The export methods reuse the parse result's stored Report when
 * one is set and only build a new report otherwise. Both text builders share the section writers
 * and the ValueOrDash and ToMappingConfidenceLabel formatters.
 */
using System.Text;
using System.Text.Json;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Holds no state; every helper is static, and the public instance methods read only their
/// arguments.
/// </summary>
public class ApplePanicReportService
{
    /// <summary>
    /// Exported in the JSON under this same property name; both text reports write the same
    /// sentence as their own inline literal, so changing it here alone leaves the text output
    /// unchanged.
    /// </summary>
    public const string ConfidenceExplanation =
        "Eslesme puani/destegi, log kurallarinin eslesme gucunu gosterir; yuzde ariza olasiligi veya kesin parca teshisi degildir.";

    /// <summary>
    /// When HasInputError is true, the OCR-failure notice is returned whatever IsImageDerived says;
    /// otherwise the image or text source picks between two caution lines. The result is written
    /// into both reports, and for failed input it also becomes the next step.
    /// </summary>
    public static string GetInputNotice(ApplePanicParseResult result)
    {
        if (!result.HasInputError)
        {
            return result.IsImageDerived
                ? "Gorsel / OCR kaynakli metin: karakter okuma hatalari olabilir. Kritik sensor kodunu orijinal .ips / panic kaydiyla dogrulayin."
                : "Metin kaynakli kayit; fiziksel olcum ve tekrar loglariyla dogrulanmalidir.";
        }

        return
            "OCR basarisiz: panic metni cikarilamadi; cihaz hakkinda ariza teshisi yapilmadi. Orijinal TXT/IPS kaydini secin veya OCR paketini guncelleyip tekrar deneyin.";
    }

    public ApplePanicReportResult BuildReport(ApplePanicParseResult parseResult)
    {
        // A null input gives an empty report object instead of throwing; its properties keep
        // whatever defaults the model declares.
        if (parseResult == null)
        {
            return new ApplePanicReportResult();
        }

        // The component is compared by exact, case-sensitive equality, so only a candidate
        // carrying exactly this text triggers the gyroscope step. When Analysis is null, "== true"
        // turns the null into false, and GetNextRecommendedStep(null) returns its default step.
        var nextStep = parseResult.HasInputError
            ? GetInputNotice(parseResult)
            : parseResult.Analysis?.PartCandidates.Any(c => c.Component == "Jiroskop / Gyroscope Iletisim Hatti") ==
              true
                ? "Jiroskop devresi, beslemesi ve lehim/pad baglantilarini model semasiyla dogrulayin. Sandwich/interconnect baglantisini olasi neden olarak degerlendirin; log tek basina katman ayirma veya reball karari verdirmez."
                : GetNextRecommendedStep(parseResult.Analysis?.Category);

        // All three properties are built from the same nextStep, so the summary, the detailed text
        // and the property always agree.
        return new ApplePanicReportResult
        {
            ServiceSummary = BuildServiceSummary(parseResult, nextStep),
            DetailedReportText = BuildDetailedReport(parseResult, nextStep),
            NextRecommendedStep = nextStep
        };
    }

    public string BuildJsonExport(ApplePanicParseResult parseResult)
    {
        // When parseResult is null, the report is built from a new empty parse result rather than
        // through the null branch of BuildReport, so the summary and detail texts are still
        // produced; the fields below then fall back to defaults such as "Unknown", 0 and "Low".
        var report = parseResult?.Report ?? BuildReport(parseResult ?? new ApplePanicParseResult());
        // The anonymous type's property names become the JSON keys. Each nested list is projected
        // to a fixed set of fields, so only those fields are exported. Blank strings passed
        // through EmptyToNull serialize as null, while FileName and RawText become "" instead.
        var exportObj = new
        {
            FileName = parseResult?.FileName ?? string.Empty,
            Timestamp = parseResult?.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss zzz"),
            IncidentId = EmptyToNull(parseResult?.IncidentId),
            PanicType = EmptyToNull(parseResult?.PanicType),
            PanicString = EmptyToNull(parseResult?.PanicString),
            Category = parseResult?.Analysis?.Category ?? "Unknown",
            ConfidenceScore = parseResult?.Analysis?.ConfidenceScore ?? 0,
            ConfidenceLevel = parseResult?.Analysis?.ConfidenceLevel ?? "Low",
            ConfidenceExplanation,
            IsImageDerived = parseResult?.IsImageDerived ?? false,
            InputError = EmptyToNull(parseResult?.InputError),
            Summary = EmptyToNull(parseResult?.Analysis?.Summary),
            InvolvedComponents = parseResult?.Analysis?.InvolvedComponents ?? [],
            LikelyIssues = (parseResult?.Analysis?.LikelyIssues ?? [])
                .Select(x => new { x.Title, x.Component, x.Severity, x.Score, x.Reason })
                .ToList(),
            EvidenceLines = parseResult?.Analysis?.EvidenceLines ?? [],
            ResetCodeDecodes = (parseResult?.Analysis?.ResetCodeDecodes ?? [])
                .Select(x => new { x.DecimalCode, x.HexCode, x.Source })
                .ToList(),
            ResetCodeMappings = (parseResult?.Analysis?.ResetCodeMappings ?? [])
                .Select(x => new { x.HexCode, x.Component, x.Note, x.Confidence })
                .ToList(),
            SensorArrayMappings = (parseResult?.Analysis?.SensorArrayMappings ?? [])
                .Select(x => new { x.RawValue, x.HexCode, x.Component, x.Note, x.Confidence })
                .ToList(),
            KeywordMappings = (parseResult?.Analysis?.KeywordMappings ?? [])
                .Select(x => new { x.Keyword, x.Component, x.Note, x.Confidence, x.SourceLine })
                .ToList(),
            ModelPriorityMappings = (parseResult?.Analysis?.ModelPriorityMappings ?? [])
                .Select(x => new
                {
                    x.DetectedModel,
                    x.HexCode,
                    x.PreferredComponent,
                    x.AlternativeComponent,
                    x.Reason,
                    x.Note,
                    x.Confidence
                })
                .ToList(),
            PartCandidates = (parseResult?.Analysis?.PartCandidates ?? [])
                .Select(x => new { x.Component, x.DetectedModel, x.Evidence, x.Confidence, x.Note })
                .ToList(),
            report.NextRecommendedStep,
            report.ServiceSummary,
            report.DetailedReportText,
            RawText = parseResult?.RawText ?? string.Empty,
            SafetyNote =
                "Bu cikti on degerlendirme amaciyla uretilmistir. Tek bir panic logu ile kesin teshis konulmamasi gerekir."
        };

        // Apart from indentation these are the default serializer settings, so the keys keep the
        // C# PascalCase names.
        return JsonSerializer.Serialize(exportObj, new JsonSerializerOptions { WriteIndented = true });
    }

    public string BuildTextExport(ApplePanicParseResult parseResult)
    {
        // Uses the same fallback as BuildJsonExport, so a null input still returns the detailed
        // text of an empty report.
        var report = parseResult?.Report ?? BuildReport(parseResult ?? new ApplePanicParseResult());
        return report.DetailedReportText;
    }

    public string GetSuggestedFileName(ApplePanicParseResult parseResult, string extension)
    {
        // Strips the directory and the last extension: "logs/panic-full.ips" gives "panic-full". A
        // blank result falls back to the default base name.
        var nameWithoutExt = Path.GetFileNameWithoutExtension(parseResult?.FileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(nameWithoutExt))
        {
            nameWithoutExt = "apple_panic_report";
        }

        var safeName = SanitizeFileName(nameWithoutExt);
        // Normalizes the extension: a blank one gives ".txt", "json" gives ".json", and ".ips" is
        // kept as it is. The extension is not passed through SanitizeFileName.
        var ext = string.IsNullOrWhiteSpace(extension) ? ".txt" : extension.StartsWith(".") ? extension : "." + extension;
        // Uses local time at one-second resolution, so two calls in the same second with the same
        // input return the same name.
        return $"{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
    }

    /// <summary>
    /// The short form lists at most five issues and leaves out the evidence lines and the raw log.
    /// Its issue heading is omitted when there are no issues, while the detailed report prints a
    /// placeholder instead.
    /// </summary>
    private static string BuildServiceSummary(ApplePanicParseResult parseResult, string nextStep)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Kisa Servis Ozeti");
        sb.AppendLine("-----------------");
        sb.AppendLine("Dosya Adi: " + ValueOrDash(parseResult.FileName));
        sb.AppendLine("Kategori: " + ValueOrDash(parseResult.Analysis?.Category));
        // When Analysis is null, the ?. makes the whole ToString expression null, so "0" is
        // printed; otherwise the score is formatted with the current culture.
        sb.AppendLine("Confidence Score: " + (parseResult.Analysis?.ConfidenceScore.ToString() ?? "0"));
        sb.AppendLine("Confidence Level: " + ValueOrDash(parseResult.Analysis?.ConfidenceLevel));
        sb.AppendLine(
            "Puan Aciklamasi: Eslesme puani/destegi, log kurallarinin eslesme gucunu gosterir; yuzde ariza olasiligi veya kesin parca teshisi degildir.");
        sb.AppendLine(GetInputNotice(parseResult));
        sb.AppendLine("Kisa Summary: " + ValueOrDash(parseResult.Analysis?.Summary));
        sb.AppendLine("Muhtemel Bilesenler: " + BuildComponentSummary(parseResult.Analysis?.InvolvedComponents));

        AppendPartCandidateSection(sb, parseResult.Analysis?.PartCandidates);

        var issues = parseResult.Analysis?.LikelyIssues ?? [];
        if (issues.Count > 0)
        {
            sb.AppendLine("Muhtemel Hata Listesi:");
            // Takes the first five issues in their stored order; nothing is sorted here.
            foreach (var issue in issues.Take(5))
            {
                sb.AppendLine("- " + issue.DisplayText);
            }
        }

        AppendResetCodeDecodeSection(sb, parseResult.Analysis?.ResetCodeDecodes);
        AppendResetCodeMappingSection(sb, parseResult.Analysis?.ResetCodeMappings);
        AppendSensorArrayMappingSection(sb, parseResult.Analysis?.SensorArrayMappings);
        AppendKeywordMappingSection(sb, parseResult.Analysis?.KeywordMappings);
        AppendModelPrioritySection(sb, parseResult.Analysis?.ModelPriorityMappings);

        sb.AppendLine("Sonraki Onerilen Adim: " + nextStep);
        sb.AppendLine();
        // Append rather than AppendLine, so the text ends without a newline; the Trim below
        // removes any trailing whitespace anyway.
        sb.Append("Not: Bu metin on degerlendirme icindir. Tek bir panic logu ile kesin karar verilmemelidir.");

        return sb.ToString().Trim();
    }

    /// <summary>
    /// The full form prints every issue, the evidence lines, all mapping sections and the raw log
    /// last, each under its own underlined heading.
    /// </summary>
    private static string BuildDetailedReport(ApplePanicParseResult parseResult, string nextStep)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Apple Panic Analyzer Raporu");
        sb.AppendLine("===========================");
        sb.AppendLine("Bu rapor servis on degerlendirme amaciyla hazirlanmistir.");
        sb.AppendLine("Tek bir panic logu ile kesin teshis verilmemelidir.");
        sb.AppendLine();

        sb.AppendLine("Dosya Adi: " + ValueOrDash(parseResult.FileName));
        sb.AppendLine("Girdi Kaynagi: " + (parseResult.IsImageDerived ? "Gorsel / OCR" : "Metin"));
        if (parseResult.HasInputError)
        {
            sb.AppendLine("Girdi Durumu: OCR Basarisiz");
            // Line breaks in the error become spaces so it stays on one report line. The branch
            // calls Replace directly on InputError, so it relies on InputError being set whenever
            // HasInputError is true.
            sb.AppendLine("Girdi Hatasi: " + parseResult.InputError.Replace('\r', ' ').Replace('\n', ' '));
        }

        // The "zzz" specifier appends the UTC offset, for example "+03:00"; a missing timestamp
        // prints "-".
        sb.AppendLine("Timestamp: " + (parseResult.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss zzz") ?? "-"));
        sb.AppendLine("Incident ID: " + ValueOrDash(parseResult.IncidentId));
        sb.AppendLine("Panic Type: " + ValueOrDash(parseResult.PanicType));
        sb.AppendLine("Panic String: " + ValueOrDash(parseResult.PanicString));
        sb.AppendLine("Category: " + ValueOrDash(parseResult.Analysis?.Category));
        sb.AppendLine("Confidence Score: " + (parseResult.Analysis?.ConfidenceScore.ToString() ?? "0"));
        sb.AppendLine("Confidence Level: " + ValueOrDash(parseResult.Analysis?.ConfidenceLevel));
        sb.AppendLine(
            "Puan Aciklamasi: Eslesme puani/destegi, log kurallarinin eslesme gucunu gosterir; yuzde ariza olasiligi veya kesin parca teshisi degildir.");
        sb.AppendLine(GetInputNotice(parseResult));
        sb.AppendLine("Summary: " + ValueOrDash(parseResult.Analysis?.Summary));
        sb.AppendLine("Muhtemel Bilesenler: " + BuildComponentSummary(parseResult.Analysis?.InvolvedComponents));

        AppendPartCandidateSection(sb, parseResult.Analysis?.PartCandidates);

        sb.AppendLine("Sonraki Onerilen Adim: " + nextStep);

        sb.AppendLine();
        sb.AppendLine("Muhtemel Hata Listesi");
        sb.AppendLine("---------------------");
        var issues = parseResult.Analysis?.LikelyIssues ?? [];
        if (issues.Count == 0)
        {
            sb.AppendLine("- Belirgin bir issue listesi uretilmedi.");
        }
        else
        {
            foreach (var issue in issues)
            {
                sb.AppendLine("- " + issue.DisplayText);
            }
        }

        sb.AppendLine();
        sb.AppendLine("Evidence Lines");
        sb.AppendLine("--------------");
        // The emptiness check runs before the blank-line filter, so a list holding only blank
        // lines prints the heading with nothing under it.
        var evidence = parseResult.Analysis?.EvidenceLines ?? [];
        if (evidence.Count == 0)
        {
            sb.AppendLine("- Kanit satiri bulunamadi.");
        }
        else
        {
            foreach (var line in evidence.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                sb.AppendLine("- " + line.Trim());
            }
        }

        AppendResetCodeDecodeSection(sb, parseResult.Analysis?.ResetCodeDecodes);
        AppendResetCodeMappingSection(sb, parseResult.Analysis?.ResetCodeMappings);
        AppendSensorArrayMappingSection(sb, parseResult.Analysis?.SensorArrayMappings);
        AppendKeywordMappingSection(sb, parseResult.Analysis?.KeywordMappings);
        AppendModelPrioritySection(sb, parseResult.Analysis?.ModelPriorityMappings);

        sb.AppendLine();
        sb.AppendLine("Ham Log");
        sb.AppendLine("-------");
        // The raw text is written unchanged with its own line breaks; the final Trim only touches
        // the two ends of the whole report.
        sb.AppendLine(string.IsNullOrWhiteSpace(parseResult.RawText) ? "-" : parseResult.RawText);

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Unlike the keyword, sensor and model sections, this section always prints its heading and
    /// shows a placeholder line when the list is null or empty. A null builder returns silently.
    /// </summary>
    private static void AppendResetCodeDecodeSection(StringBuilder builder,
        List<ApplePanicResetCodeDecodeResult>? resetCodeDecodes)
    {
        if (builder == null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Reset Code Decode");
        builder.AppendLine("-----------------");
        if (resetCodeDecodes == null || resetCodeDecodes.Count == 0)
        {
            builder.AppendLine("- Reset code decode bulunamadi.");
            return;
        }

        foreach (var item in resetCodeDecodes)
        {
            builder.AppendLine("Decimal: " + ValueOrDash(item.DecimalCode));
            builder.AppendLine("Hex: " + ValueOrDash(item.HexCode));
            builder.AppendLine("Source: " + ValueOrDash(item.Source));
            builder.AppendLine();
        }
    }

    /// <summary>
    /// Always printed, with a placeholder when there are no candidates. It has no null-builder
    /// guard, unlike the other section writers.
    /// </summary>
    private static void AppendPartCandidateSection(StringBuilder builder,
        List<ApplePanicPartCandidate>? candidates)
    {
        builder.AppendLine();
        builder.AppendLine("Parca Adaylari");
        builder.AppendLine("--------------");
        if (candidates == null || candidates.Count == 0)
        {
            builder.AppendLine("- Dogrulanmis parca adayi bulunamadi.");
            return;
        }

        foreach (var c in candidates)
        {
            builder.AppendLine("- " + c.DisplayText);
        }
    }

    /// <summary>
    /// Follows the same rule as the decode section: the heading is always written, with a
    /// placeholder when the list is empty.
    /// </summary>
    private static void AppendResetCodeMappingSection(StringBuilder builder,
        List<ApplePanicResetCodeMappingResult>? resetCodeMappings)
    {
        if (builder == null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Reset Code Mapping");
        builder.AppendLine("------------------");
        if (resetCodeMappings == null || resetCodeMappings.Count == 0)
        {
            builder.AppendLine("- Reset code mapping bulunamadi.");
            return;
        }

        foreach (var item in resetCodeMappings)
        {
            builder.AppendLine("Hex: " + ValueOrDash(item.HexCode));
            builder.AppendLine("Component: " + ValueOrDash(item.Component));
            builder.AppendLine("Note: " + ValueOrDash(item.Note));
            builder.AppendLine("Confidence: " + ToMappingConfidenceLabel(item.Confidence));
            builder.AppendLine();
        }
    }

    /// <summary>
    /// The whole section, heading included, is left out when the list is null or empty.
    /// </summary>
    private static void AppendKeywordMappingSection(StringBuilder builder,
        List<ApplePanicKeywordMappingResult>? keywordMappings)
    {
        if (builder == null || keywordMappings == null || keywordMappings.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Keyword Panic Mapping");
        builder.AppendLine("---------------------");
        foreach (var item in keywordMappings)
        {
            builder.AppendLine("Keyword: " + ValueOrDash(item.Keyword));
            builder.AppendLine("Component: " + ValueOrDash(item.Component));
            builder.AppendLine("Note: " + ValueOrDash(item.Note));
            builder.AppendLine("Confidence: " + ToMappingConfidenceLabel(item.Confidence));
            builder.AppendLine("Source: " + ValueOrDash(item.SourceLine));
            builder.AppendLine();
        }
    }

    /// <summary>
    /// Left out entirely when there are no model-priority entries.
    /// </summary>
    private static void AppendModelPrioritySection(StringBuilder builder,
        List<ApplePanicModelPriorityResult>? modelPriorityMappings)
    {
        if (builder == null || modelPriorityMappings == null || modelPriorityMappings.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Model Based Priority");
        builder.AppendLine("--------------------");
        foreach (var item in modelPriorityMappings)
        {
            builder.AppendLine("Detected Model: " + ValueOrDash(item.DetectedModel));
            builder.AppendLine("Hex: " + ValueOrDash(item.HexCode));
            builder.AppendLine("Preferred Component: " + ValueOrDash(item.PreferredComponent));
            builder.AppendLine("Alternative: " + ValueOrDash(item.AlternativeComponent));
            builder.AppendLine("Reason: " + ValueOrDash(item.Reason));
            builder.AppendLine("Note: " + ValueOrDash(item.Note));
            builder.AppendLine("Confidence: " + ToMappingConfidenceLabel(item.Confidence));
            builder.AppendLine();
        }
    }

    /// <summary>
    /// Left out entirely when there are no sensor-array entries.
    /// </summary>
    private static void AppendSensorArrayMappingSection(StringBuilder builder,
        List<ApplePanicSensorArrayMappingResult>? sensorArrayMappings)
    {
        if (builder == null || sensorArrayMappings == null || sensorArrayMappings.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("Sensor Array Mapping");
        builder.AppendLine("--------------------");
        foreach (var item in sensorArrayMappings)
        {
            builder.AppendLine("Raw: " + ValueOrDash(item.RawValue));
            builder.AppendLine("Hex: " + ValueOrDash(item.HexCode));
            builder.AppendLine("Component: " + ValueOrDash(item.Component));
            builder.AppendLine("Note: " + ValueOrDash(item.Note));
            builder.AppendLine("Confidence: " + ToMappingConfidenceLabel(item.Confidence));
            builder.AppendLine();
        }
    }

    /// <summary>
    /// The category is trimmed and then matched exactly and case-sensitively: " Thermal " matches
    /// "Thermal", but "thermal" falls to the default step. Two category names share the sensor-bus
    /// step.
    /// </summary>
    private static string GetNextRecommendedStep(string? category)
    {
        var value = (category ?? string.Empty).Trim();

        return value switch
        {
            "Watchdog" => "Yazilim/servis tarafini ve benzer tekrar paternini ek loglarla dogrulama onerilir.",
            "Thermal" => "Termal davranis ve sensor hatti tarafinda ek kontrol yapilmasi onerilir.",
            "Storage" => "Depolama, filesystem ve boot zinciri yonunde ek dogrulama onerilir.",
            "Baseband" => "Modem/baseband yonunde ek dogrulama ve tekrar paterni kontrolu onerilir.",
            "DCP / Display / Panel Link Panic" =>
                "Ekran, panel flex/konnektor, backlight/display power ve DCP-display haberlesme hatti yonunde kontrol onerilir.",
            "Wi-Fi / Bluetooth / PCIe Panic" =>
                "Wi-Fi/Bluetooth hatti, PCIe haberlesmesi ve board-level baglanti yonunde kontrol onerilir.",
            "Power / PMIC / SPMI Panic" =>
                "PMIC/SPMI/power rail ve board-level besleme hatti yonunde kontrol onerilir.",
            "Camera / ISP / DART Panic" =>
                "Kamera modulu, kamera beslemesi, ISP/DART haberlesmesi ve board FPC hatti kontrol onerilir.",
            "SensorBus" or "SMC / Sensor / I2C Bus Panic" =>
                "Ilgili sensorun beslemesi, iletisim hatti ve baglantilari tam model semasiyla dogrulanmalidir.",
            "UserspaceStall" => "Yazilim kilitlenmesi ve surec davranisinin tekrar loglariyla izlenmesi onerilir.",
            _ => "Ek log toplanmasi ve tekrar durumu izlenerek on degerlendirme genisletilmelidir."
        };
    }

    /// <summary>
    /// Drops blank entries and case-insensitive duplicates, keeping the first spelling; entries are
    /// not trimmed. For example, ["PMIC", "pmic", " "] gives "PMIC". A list whose entries are all
    /// blank gives an empty string, not "-".
    /// </summary>
    private static string BuildComponentSummary(List<string>? components)
    {
        if (components == null || components.Count == 0)
        {
            return "-";
        }

        return string.Join(", ", components.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank or null values print as "-"; any other value is trimmed before it is shown.
    /// </summary>
    private static string ValueOrDash(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Used for the JSON export so that blank values serialize as null instead of as empty or
    /// whitespace strings.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A confidence of 70 or more is "High", 40 to 69 is "Medium", and anything lower, negatives
    /// included, is "Low"; for example, 55 gives "Medium".
    /// </summary>
    private static string ToMappingConfidenceLabel(int confidence)
    {
        if (confidence >= 70)
        {
            return "High";
        }

        return confidence >= 40 ? "Medium" : "Low";
    }

    /// <summary>
    /// Which characters are replaced depends on the current OS's invalid-character list: on
    /// Windows, "a:b?" becomes "a_b_" and is then trimmed to "a_b". A value that trims to nothing,
    /// such as "...", falls back to the default base name.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // A single Replace pass is not enough because the matches do not overlap: "a___b" becomes
        // "a__b" and only reaches "a_b" on the second pass. Underscores already in the name are
        // collapsed as well, so "my__log" becomes "my_log".
        while (safe.Contains("__", StringComparison.Ordinal))
        {
            safe = safe.Replace("__", "_", StringComparison.Ordinal);
        }

        safe = safe.Trim('_', ' ', '.');
        return string.IsNullOrWhiteSpace(safe) ? "apple_panic_report" : safe;
    }
}
