/*
 * Ranks likely hardware or software fault areas for a parsed Apple panic log by keyword scoring.
 * ExtractIssues first builds a deduplicated list of candidate lines from the panic string and from
 * filtered raw-text lines. It then scores each entry of the static Definitions table against those
 * lines, with word-boundary matching for short patterns. Entries must pass a score floor and a
 * pattern-variety check, and may earn bonuses from the panic string and panic type. The survivors
 * are capped at 100, sorted, filtered to a score of 30 or more, and cut to six results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Keeps no instance state; the only shared data is the read-only Definitions table, so one
/// instance can serve any number of calls.
/// </summary>
public class ApplePanicIssueMatcherService
{
    /// <summary>
    /// Definition order matters only for ties: OrderByDescending is stable, so issues with equal
    /// score and severity keep this order before Take(6). One pattern can sit in two entries
    /// ("sensor thermal" is in both the sensor-bus and thermal entries), so a single line can raise
    /// both.
    /// </summary>
    private static readonly IssueDefinition[] Definitions =
    {
        new(
            "Wireless Charging / NFC Flex Hatti",
            "Wireless Charging / NFC Flex",
            "High",
            "ta0j", "wireless charging", "nfc", "back glass"),
        new(
            "Sensor Bus Hatti / SMC Sensor Array",
            "Sensor Bus / SMC",
            "High",
            "sensor array", "sensor thermal", "smc panic", "smc bsc failure", "outbox1 not ready", "target.cpp", "target/", "bsc failure", "rtkit", "taoi", "taoc", "tp0", "i2c bus"),
        new(
            "Alt Flex / Sarj Soketi / Mikrofon Hatti",
            "Bottom Flex / Charging Port",
            "High",
            "dock", "lightning", "charging", "tristar", "usb-c", "charging port"),
        new(
            "On Sensor Flex / Proximity Hatti",
            "Front Sensor Flex",
            "High",
            "proximity", "ambient light sensor", "front sensor", "meson"),
        new(
            "Kamera Hatti",
            "Camera Module",
            "High",
            "camera", "ois", "lens", "rear camera", "front camera"),
        new(
            "Baseband / Modem Hatti",
            "Baseband / Modem",
            "High",
            "cellular modem", "baseband firmware", "radio panic", "cellular", "baseband", "commcenter", "modem", "radio", "bbfw", "bbic"),
        new(
            "SEP / Secure Enclave Hatti",
            "SEP / Secure Enclave",
            "High",
            "secure enclave", "sep firmware", "seputil", "sep"),
        new(
            "DCP / Ekran Link Training Hatti",
            "Display / Panel / DCP",
            "High",
            "dcp panic", "dcp panic-cdi", "appledcp", "appledcpdptxpowercontroller", "link training failed", "no device added after powering on the rails", "can't find valid timing element for display", "cant find valid timing element for display", "dpirq", "dart-disp", "iomfb_ap_link", "iomfb_backlight", "iomfb_driver", "iomfb int handler", "dcpexpert", "display link", "panel link"),
        new(
            "Wi-Fi / Bluetooth PCIe Hatti",
            "Wi-Fi / Bluetooth / PCIe",
            "High",
            "applebcmwlan", "handlecompletiontimeoutinterrupt", "completion timeout", "apcie[0:wlan]", "apcie[1:wlan]", "apcie[2:wlan]", "wlan", "wifi", "wi-fi", "bluetooth"),
        new(
            "Power / PMIC / SPMI Hatti",
            "Power / PMIC / SPMI",
            "High",
            "applearmpe", "machine check", "spmi", "pmic", "pmp", "power rail", "power rails", "applegen2spmicontroller", "smc-charger", "smc-extcharger"),
        new(
            "Camera / ISP / DART Hatti",
            "Camera / ISP / DART",
            "High",
            "isp didn't power-up cleanly", "isp didnt power-up cleanly", "applecamera", "camera power", "dart-camera", "dart-isp", "smmu", "isp", "camera"),
        new(
            "Depolama / NAND / NVMe Hatti",
            "Storage / NAND",
            "High",
            "storage controller", "nvme timeout", "filesystem", "iomedia", "disk0", "storage", "mount", "apfs", "nvme", "nand", "disk", "ans"),
        new(
            "Termal / Sicaklik Sensorleri",
            "Thermal Sensors",
            "Medium",
            "temperature sensor", "thermal sensor", "sensor thermal", "thermalmonitord", "missing sensor", "temperature", "overheat", "thermal"),
        new(
            "Userspace Watchdog / Yazilim Kilitlenmesi",
            "iOS Services / Watchdog",
            "Medium",
            "userspace watchdog timeout", "springboard timeout", "backboardd timeout", "watchdog timeout", "no successful checkins", "springboard", "backboardd"),
        new(
            "AOP / Audio / Mikrofon Hatti",
            "AOP / Audio",
            "Medium",
            "aop panic", "audio codec", "microphone", "speaker", "audio", "aop", "prs", "mic"),
        new(
            "Kernel / Exception",
            "Kernel / Bellek Erisimi",
            "Medium",
            "invalid address", "kernel panic", "kernel trap", "data abort", "page fault", "exception")
    };

    /// <summary>
    /// Returns an empty list when no candidate line matches. Every result carries the first
    /// matching line as its reason.
    /// </summary>
    public List<ApplePanicLikelyIssue> ExtractIssues(ApplePanicParseResult parseResult)
    {
        var lines = GetCandidateLines(parseResult);
        var issues = new List<ApplePanicLikelyIssue>();
        foreach (var definition in Definitions)
        {
            // Both camera entries ("Camera Module" and "Camera / ISP / DART") are skipped unless
            // ApplePanicKeywordMappingService.HasCameraFault accepts the panic string and raw text
            // joined by a newline. A null value in either part is interpolated as empty text.
            if (definition.Component.Contains("Camera", StringComparison.OrdinalIgnoreCase)
                && !ApplePanicKeywordMappingService.HasCameraFault($"{parseResult.PanicString}\n{parseResult.RawText}"))
                continue;
            var evidence = new List<string>();
            // Counts distinct patterns for the variety check below, while score counts every hit.
            var matchedPatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var score = 0;

            foreach (var line in lines)
            {
                // Patterns are already lowercased by IssueDefinition, so this plain substring test
                // and the later regex compare like with like.
                var normalized = line.ToLowerInvariant();
                foreach (var pattern in definition.Patterns)
                {
                    if (!ContainsPattern(normalized, pattern)) continue;
                    matchedPatterns.Add(pattern);
                    // The same pattern found on several lines scores once per line, so a keyword
                    // repeated across the log adds up.
                    score += GetPatternScore(pattern, line, parseResult);
                    // Candidate lines are already trimmed by AddLine, so this check keeps each
                    // evidence line once even when several patterns hit it.
                    if (!evidence.Contains(line, StringComparer.OrdinalIgnoreCase))
                        evidence.Add(line.Trim());
                }
            }

            // A single short pattern on an ordinary line scores 12, and one long pattern scores
            // 18, so neither passes alone. Two short hits (12+12) or one long hit on a line that
            // also contains "panic" (18+6) reach 24.
            if (score < 24)
                continue;

            // A lone pattern is accepted only if it is in the strong list. For example, "thermal"
            // matched on three lines scores 36 but is still dropped, because "thermal" is not a
            // strong pattern.
            if (matchedPatterns.Count < 2 && !matchedPatterns.Any(IsStrongStandalonePattern))
                continue;

            // Uses a plain case-insensitive substring test on the raw panic string, with no word
            // boundary. A short pattern like "ans" or "sep" inside a longer word still earns the
            // 24.
            if (!string.IsNullOrWhiteSpace(parseResult.PanicString)
                && definition.Patterns.Any(pattern =>
                    parseResult.PanicString.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                score += 24;
            }

            // Only the "iOS Services / Watchdog" entry has "Watchdog" in its component, so this
            // bonus applies to that one entry.
            if (!string.IsNullOrWhiteSpace(parseResult.PanicType)
                && parseResult.PanicType.IndexOf("watchdog", StringComparison.OrdinalIgnoreCase) >= 0
                && definition.Component.Contains("Watchdog", StringComparison.OrdinalIgnoreCase))
            {
                score += 10;
            }

            // Trace: the panic string "SMC PANIC - assert failed" gives one candidate line. "smc
            // panic" scores 18, plus 12 because the line equals the panic string, plus 6 for
            // "panic", which makes 36. That passes 24, and "smc panic" is strong. The panic-string
            // bonus adds 24, for a final score of 60.
            issues.Add(new ApplePanicLikelyIssue
            {
                Title = definition.Title,
                Component = definition.Component,
                Severity = definition.Severity,
                Score = Math.Min(score, 100),
                Reason = BuildReason(evidence),
            });
        }

        // Severity only breaks score ties. The 30 floor drops issues that passed the 24 floor
        // without earning any bonus or extra hits, for example a score of exactly 24.
        return issues
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => SeverityRank(x.Severity))
            .Where(x => x.Score >= 30)
            .Take(6)
            .ToList();
    }

    /// <summary>
    /// Panic-string lines come first, so BuildReason usually quotes the panic string when it
    /// matched.
    /// </summary>
    private static List<string> GetCandidateLines(ApplePanicParseResult parseResult)
    {
        var items = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(parseResult.PanicString))
        {
            var normalizedPanicString = NormalizeEscapedLineBreaks(parseResult.PanicString.Trim());
            // Adds the whole panic string as one line before its parts. This lets GetPatternScore
            // give the exact-panic-string bonus, and the split pieces then let single fragments
            // match on their own.
            AddLine(items, seen, normalizedPanicString);
            foreach (var part in normalizedPanicString.Split(new[] { '\n', '\r', ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()))
                AddLine(items, seen, part);
        }

        if (!string.IsNullOrWhiteSpace(parseResult.RawText))
        {
            // Take(160) runs before the keyword filter, so only the first 160 non-blank raw lines
            // are inspected, however many pass the filter.
            foreach (var line in NormalizeEscapedLineBreaks(parseResult.RawText)
                         .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                         .Select(x => x.Trim())
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Take(160))
            {
                if (!LooksLikeFocusedDiagnosticLine(line))
                    continue;
                AddLine(items, seen, line);
            }
        }

        return items;
    }

    /// <summary>
    /// Drops blank lines and mailbox noise. Duplicates are found case-insensitively through the
    /// seen set, and the first spelling is kept.
    /// </summary>
    private static void AddLine(ICollection<string> lines, ISet<string> seen, string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        var trimmed = line.Trim();
        if (IsMailboxNoiseLine(trimmed))
            return;
        if (!seen.Add(trimmed))
            return;

        lines.Add(trimmed);
    }

    /// <summary>
    /// Turns literal backslash escape sequences into real newlines. The combined "\r\n" escape is
    /// replaced first so it gives one newline, not two.
    /// </summary>
    private static string NormalizeEscapedLineBreaks(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lines starting with "Outbox" are dropped here, so the "outbox1 not ready" pattern can only
    /// match where it appears after the start of a line.
    /// </summary>
    private static bool IsMailboxNoiseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        var trimmed = line.Trim();
        if (trimmed.StartsWith("[RX]", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("[TX]", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Inbox", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Outbox", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("AKF_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Needs both "user01" and a hex literal of at least eight digits; either one alone keeps
        // the line.
        return trimmed.Contains("user01", StringComparison.OrdinalIgnoreCase)
               && Regex.IsMatch(trimmed, "0x[0-9a-fA-F]{8,}");
    }

    /// <summary>
    /// Uses plain substrings, so short words like "ans", "sep", "isp" and "prs" also let through
    /// lines where they sit inside longer words. Raw lines that name only a keyword missing here,
    /// such as "proximity" or "tristar", never reach matching.
    /// </summary>
    private static bool LooksLikeFocusedDiagnosticLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return false;

        var value = line.Trim().ToLowerInvariant();
        return value.Contains("panic")
               || value.Contains("assert")
               || value.Contains("sensor")
               || value.Contains("outbox")
               || value.Contains("smc")
               || value.Contains("rtkit")
               || value.Contains("watchdog")
               || value.Contains("thermal")
               || value.Contains("nand")
               || value.Contains("nvme")
               || value.Contains("ans")
               || value.Contains("disk")
               || value.Contains("baseband")
               || value.Contains("cellular")
               || value.Contains("modem")
               || value.Contains("sep")
               || value.Contains("secure enclave")
               || value.Contains("dcp")
               || value.Contains("appledcp")
               || value.Contains("link training")
               || value.Contains("dpirq")
               || value.Contains("dart-disp")
               || value.Contains("iomfb")
               || value.Contains("display")
               || value.Contains("backlight")
               || value.Contains("panel link")
               || value.Contains("applebcmwlan")
               || value.Contains("handlecompletiontimeoutinterrupt")
               || value.Contains("completion timeout")
               || value.Contains("wlan")
               || value.Contains("wifi")
               || value.Contains("wi-fi")
               || value.Contains("bluetooth")
               || value.Contains("applearmpe")
               || value.Contains("machine check")
               || value.Contains("spmi")
               || value.Contains("pmic")
               || value.Contains("power rail")
               || value.Contains("applegen2spmicontroller")
               || value.Contains("applecamera")
               || value.Contains("dart-camera")
               || value.Contains("dart-isp")
               || value.Contains("smmu")
               || value.Contains("isp")
               || value.Contains("audio")
               || value.Contains("speaker")
               || value.Contains("microphone")
               || value.Contains("aop")
               || value.Contains("prs")
               || value.Contains("kernel")
               || value.Contains("exception")
               || value.Contains("abort")
               || value.Contains("page fault")
               || value.Contains("target/")
               || value.Contains("target.cpp")
               || value.Contains("nfc")
               || value.Contains("wireless charging")
               || value.Contains("charging port")
               || value.Contains("lightning")
               || value.Contains("dock");
    }

    /// <summary>
    /// Uses the same long-pattern test as ContainsPattern. Examples: "ta0j" and "thermal" (7 chars)
    /// score 12, while "overheat" (8 chars) and "sensor array" score 18.
    /// </summary>
    private static int GetPatternScore(string pattern, string line, ApplePanicParseResult parseResult)
    {
        var score = pattern.Contains(' ') || pattern.Length >= 8 ? 18 : 12;

        // Escape normalization can make the candidate line differ from the trimmed panic string.
        // In that case this bonus does not apply even to the whole-string line.
        if (!string.IsNullOrWhiteSpace(parseResult.PanicString)
            && line.Equals(parseResult.PanicString.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            score += 12;
        }

        if (line.IndexOf("panic", StringComparison.OrdinalIgnoreCase) >= 0
            || line.IndexOf("assert", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            score += 6;
        }

        return score;
    }

    /// <summary>
    /// Expects a line that is already lowercased. Long or multi-word patterns are matched as plain
    /// substrings, so "apcie[0:wlan]" needs no regex escaping issues handled.
    /// </summary>
    private static bool ContainsPattern(string line, string pattern)
    {
        if (string.IsNullOrWhiteSpace(line) || string.IsNullOrWhiteSpace(pattern))
            return false;

        var normalizedPattern = pattern.Trim().ToLowerInvariant();
        if (normalizedPattern.Contains(' ') || normalizedPattern.Length >= 8)
            return line.Contains(normalizedPattern, StringComparison.OrdinalIgnoreCase);

        // The lookarounds stop a short pattern from touching a letter, digit or underscore on
        // either side. For example, "sep" matches "sep firmware" but not "separate", and "ans"
        // does not match "trans".
        return Regex.IsMatch(line, @"(?<![a-z0-9_])" + Regex.Escape(normalizedPattern) + @"(?![a-z0-9_])", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Compares against the lowercased patterns stored in matchedPatterns. These are the only
    /// patterns allowed to qualify an issue alone at the variety check.
    /// </summary>
    private static bool IsStrongStandalonePattern(string pattern)
        => pattern.Equals("nfc", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("ta0j", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("wireless charging", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("charging port", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("kernel panic", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("kernel trap", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("data abort", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("page fault", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("userspace watchdog timeout", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("dcp panic", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("dcp panic-cdi", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("appledcp", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("link training failed", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("applebcmwlan", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("handlecompletiontimeoutinterrupt", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("applearmpe", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("machine check", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("applecamera", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("aop panic", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("smc panic", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("sensor array", StringComparison.OrdinalIgnoreCase)
           || pattern.Equals("smc bsc failure", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Quotes only the first evidence line. Lines over 120 characters are cut to 117 characters
    /// plus "...", which keeps the quote at 120.
    /// </summary>
    private static string BuildReason(List<string> evidence)
    {
        if (evidence == null || evidence.Count == 0)
            return "Panic icerigindeki pattern eslesmesi.";
        var first = evidence.First().Trim();
        if (first.Length > 120)
            first = first[..117] + "...";
        return "Eslesen ifade: " + first;
    }

    /// <summary>
    /// Unknown, blank or null severity ranks 0, so such issues sort after known severities when
    /// scores tie.
    /// </summary>
    private static int SeverityRank(string? severity)
    {
        return severity?.Trim().ToLowerInvariant() switch
        {
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0,
        };
    }

    /// <summary>
    /// Holds one row of the lookup table; its patterns are fixed at construction.
    /// </summary>
    private sealed class IssueDefinition
    {
        public IssueDefinition(string title, string component, string severity, params string[] patterns)
        {
            Title = title;
            Component = component;
            Severity = severity;
            // A null pattern array becomes empty, and blank patterns are dropped. Trimming and
            // lowercasing here is what lets ContainsPattern and IsStrongStandalonePattern work on
            // lowercase text.
            Patterns = (patterns ?? Array.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .ToArray();
        }

        public string Title { get; }
        public string Component { get; }
        public string Severity { get; }
        public string[] Patterns { get; }
    }
}
