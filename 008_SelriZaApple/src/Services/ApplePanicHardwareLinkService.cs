/*
 * Maps a parsed panic analysis onto named hardware areas by keyword search. Analyze joins the
 * category, the involved components and the part candidate names into one text and tests each
 * area's keywords against it. The status then comes from whether any area matched and from the
 * confidence score. Evidence lines are gathered from the analysis evidence and from the likely
 * issues, without case-insensitive duplicates. A missing analysis short-circuits with a limited
 * status and the collection's raw summary.
 */
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicHardwareLinkService
{
    /// <summary>
    /// The keys are the labels copied into MatchedHardwareAreas. Patterns are plain substrings
    /// except in the Camera area, so "usb" also matches inside "usbc".
    /// </summary>
    private static readonly Dictionary<string, string[]> HardwareAreaPatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SMC / Sensor / I2C"] = new[] { "smc", "sensor", "i2c", "bsc" },
        ["NAND / Storage / ANS / NVMe"] = new[] { "nand", "storage", "ans", "nvme", "filesystem" },
        ["Baseband / Cellular / Modem"] = new[] { "baseband", "cellular", "modem", "telephony", "radio" },
        ["SEP / Secure Enclave"] = new[] { "sep", "secure enclave", "sepos", "biometrickit" },
        ["AOP / Audio"] = new[] { "aop", "audio", "speaker", "mic" },
        ["Camera / ISP / TrueDepth"] = new[] { "camera", "isp", "truedepth", "pearl", "dot projector", "flood illuminator" },
        ["Wi-Fi / Bluetooth"] = new[] { "wi-fi", "wifi", "bluetooth", "bt" },
        ["Thermal"] = new[] { "thermal", "temperature", "overheat" },
        ["Watchdog"] = new[] { "watchdog" },
        ["Charging / USB"] = new[] { "charging", "usb", "lightning", "type-c" }
    };

    public ApplePanicHardwareLinkResult Analyze(AppleCrashPanicCollectionResult collection, ApplePanicParseResult panicParseResult)
    {
        var result = new ApplePanicHardwareLinkResult();

        // Covers a null parse result or a null Analysis; collection is dereferenced without a
        // check.
        if (panicParseResult?.Analysis == null)
        {
            result.Status = "Kisitli / Okunamadi";
            result.PanicAnalysisAvailable = false;
            result.Summary = collection.PanicLogCount > 0
                ? "Panic analizi kisitli."
                : "Panic logu bulunamadi veya analiz edilemedi.";

            if (collection.PanicLogCount > 0)
            {
                result.Warnings.Add("Panic analizi kisitli.");
            }

            result.RawPanicSummary = FirstNonEmpty(collection.RawSummary, collection.ErrorMessage, string.Empty);
            return result;
        }

        result.PanicAnalysisAvailable = true;
        result.PanicCategory = FirstNonEmpty(panicParseResult.Analysis.Category, "Unknown");
        result.PanicConfidence = panicParseResult.Analysis.ConfidenceScore;
        result.RawPanicSummary = FirstNonEmpty(
            panicParseResult.Report?.DetailedReportText,
            panicParseResult.Analysis.Summary,
            panicParseResult.PanicString,
            string.Empty);

        // Evidence lines are added before the issue texts, so when both contain the same line, the
        // evidence version is the one kept.
        foreach (var line in panicParseResult.Analysis.EvidenceLines)
        {
            AddUnique(result.EvidenceLines, line);
        }

        foreach (var issue in panicParseResult.Analysis.LikelyIssues)
        {
            AddUnique(result.EvidenceLines, issue.DisplayText);
        }

        // Only the non-blank parts are joined with newlines; evidence lines and issue texts are
        // not searched.
        var searchable = string.Join("\n",
            new[]
            {
                panicParseResult.Analysis.Category,
                string.Join("\n", panicParseResult.Analysis.InvolvedComponents),
                string.Join("\n", panicParseResult.Analysis.PartCandidates.Select(candidate => candidate.Component))
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        foreach (var area in HardwareAreaPatterns)
        {
            // Camera patterns must not be flanked by a letter or digit, so "isp" matches "ISP
            // fault" but not "display"; with IgnoreCase the guard also covers uppercase.
            if (area.Value.Any(pattern =>
                area.Key.StartsWith("Camera", StringComparison.Ordinal)
                    ? Regex.IsMatch(searchable, "(?<![a-z0-9])" + Regex.Escape(pattern) + "(?![a-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                    : searchable.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                result.MatchedHardwareAreas.Add(area.Key);
            }
        }

        if (result.MatchedHardwareAreas.Count > 0)
        {
            // The threshold is inclusive: a score of 60 gives the first status string and 59 the
            // second.
            result.Status = panicParseResult.Analysis.ConfidenceScore >= 60 ? "Sorun Suphesi" : "Kontrol Gerek";
            result.Summary =
                $"Panic kategorisi {result.PanicCategory}. " +
                $"Eslesen alanlar: {string.Join(", ", result.MatchedHardwareAreas)}.";
        }
        else
        {
            result.Status = "Kisitli / Okunamadi";
            result.Summary = "Panic kategorisi " + result.PanicCategory + " ancak donanim eslesmesi sinirli kaldi.";
            result.Warnings.Add("Panic sonucu ile donanim alani eslesmesi sinirli kaldi.");
        }

        return result;
    }

    private static void AddUnique(List<string> target, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Both sides are trimmed and compared ignoring case, so " Foo " is not added when "foo" is
        // already present.
        if (!target.Contains(value.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value.Trim());
        }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// there is none.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
