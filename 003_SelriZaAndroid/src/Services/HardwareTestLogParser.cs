/*
 * Turns a raw hardware-test log into a list of HardwareTestLogEntry objects, one for each
 * meaningful line. Parse splits the text into lines and hands each to ParseLine. ParseLine removes
 * an optional "[hh:mm:ss]" timestamp and stacked bracket prefixes, then fills the test name,
 * status and detail through one of four rules: an "[RF]" key=value line, a recognised status word,
 * a "name: detail" line, or plain text. ResolveCategory runs last and sorts the entry by keyword.
 * NormalizeStatus and ResolveCategory are public and stateless, so other code can call them
 * without parsing a log.
 */
using System.Text.RegularExpressions;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class HardwareTestLogParser
{
    /// <summary>
    /// Matches only at the very start of the line and also takes the whitespace after the closing
    /// bracket, so cutting off timeMatch.Length leaves the message.
    /// </summary>
    private static readonly Regex TimestampRegex = new(@"^\[(?<time>\d{2}:\d{2}:\d{2})\]\s*", RegexOptions.Compiled);
    /// <summary>
    /// The \b anchors match whole words only, so OK inside TOKEN is not a hit. With IgnoreCase,
    /// "pass" or "Fail" are found as well, and Match returns the leftmost token in the line.
    /// </summary>
    private static readonly Regex StatusRegex = new(@"\b(?<status>PERMISSION_MISSING|PERMISSION_DENIED|PERMISSION_REQUIRED|RESTRICTED_BY_OS|NOT_SUPPORTED|ENVIRONMENT_REQUIRED|ENV_REQUIRED|MANUAL_REQUIRED|USER_CONFIRM_REQUIRED|TIMEOUT|CAPABILITY_ONLY|SKIPPED|SKIP|PASS|FAIL|OK|WARNING|WARN|INFO)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns an empty list, never null, when the input is null, empty or whitespace. Lines that
    /// ParseLine rejects are left out, so the result can be shorter than the number of lines.
    /// </summary>
    public List<HardwareTestLogEntry> Parse(string? rawLog)
    {
        List<HardwareTestLogEntry> entries = new();
        if (string.IsNullOrWhiteSpace(rawLog))
        {
            return entries;
        }

        // Removing every '\r' before splitting on '\n' treats CRLF and LF logs the same way.
        // RemoveEmptyEntries drops blank lines, but lines holding only spaces still reach
        // ParseLine.
        string normalized = rawLog.Replace("\r", string.Empty, StringComparison.Ordinal);
        string[] lines = normalized.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            HardwareTestLogEntry? entry = ParseLine(line);
            if (entry is null)
            {
                continue;
            }

            entries.Add(entry);
        }

        return entries;
    }

    private static HardwareTestLogEntry? ParseLine(string rawLine)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        // RawLine keeps this trimmed text with its timestamp and prefixes, while Message gets the
        // stripped form. For example, "[12:34:56] [TEST] Wi-Fi: OK" gives the timestamp 12:34:56
        // and the message "Wi-Fi: OK".
        string rawTrimmed = rawLine.Trim();
        string line = rawTrimmed;
        TimeSpan? timestamp = null;
        Match timeMatch = TimestampRegex.Match(line);
        if (timeMatch.Success)
        {
            if (TimeSpan.TryParse(timeMatch.Groups["time"].Value, out TimeSpan parsedTime))
            {
                timestamp = parsedTime;
            }

            // The timestamp text is cut off even if TryParse fails. In that case Timestamp stays
            // null but the prefix still does not reach the message.
            line = line[timeMatch.Length..].Trim();
        }

        line = StripKnownPrefixes(line);
        // A line made only of a timestamp and/or known prefixes ends up empty here and produces no
        // entry.
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        HardwareTestLogEntry entry = new()
        {
            Timestamp = timestamp,
            RawLine = rawTrimmed,
            Message = line,
            IsRfDetail = IsRfLine(line),
            IsSensorInventory = line.Contains("Sensor Envanteri", StringComparison.OrdinalIgnoreCase)
        };

        // ResolveCategory runs after parsing, so its result replaces any category that
        // ParseNameStatusAndDetail set.
        ParseNameStatusAndDetail(line, entry);
        entry.Category = ResolveCategory(entry.TestName, entry.Message);
        return entry;
    }

    private static string StripKnownPrefixes(string line)
    {
        string value = line.Trim();
        // The loop removes stacked prefixes such as "[TEST-OZET] [RF-SONUC] x" one at a time.
        // "[RF]" is not in the list, so it stays for the RF branch of ParseNameStatusAndDetail.
        while (value.StartsWith("[TEST]", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("[TEST-OZET]", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("[RF-OZET]", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("[RF-SONUC]", StringComparison.OrdinalIgnoreCase))
        {
            int bracket = value.IndexOf(']');
            if (bracket < 0)
            {
                break;
            }

            value = value[(bracket + 1)..].Trim();
        }

        return value;
    }

    private static void ParseNameStatusAndDetail(string line, HardwareTestLogEntry entry)
    {
        // Only lines that start with "[RF]" take this branch. Other lines that IsRfLine accepts,
        // such as "SIM=..." or "RF-...", fall through to the status search.
        if (entry.IsRfDetail && line.StartsWith("[RF]", StringComparison.OrdinalIgnoreCase))
        {
            string rfPayload = line["[RF]".Length..].Trim();
            int eqIndex = rfPayload.IndexOf('=');
            // eqIndex > 0 rules out a leading '='. "[RF] Baseband=abc" gives name "Baseband" and
            // detail "abc", while "[RF] =x" gives name "RF" and detail "=x".
            entry.TestName = eqIndex > 0 ? rfPayload[..eqIndex].Trim() : "RF";
            entry.Detail = eqIndex > 0 ? rfPayload[(eqIndex + 1)..].Trim() : rfPayload;
            // The status is Pass only for a Baseband key whose value is not a placeholder. Every
            // other RF line is Info, though RawStatus is always "INFO".
            bool rfLooksAvailable = entry.TestName.Equals("Baseband", StringComparison.OrdinalIgnoreCase) && !IsMissingRfValue(entry.Detail);
            entry.RawStatus = "INFO";
            entry.Status = rfLooksAvailable ? HardwareTestStatus.Pass : HardwareTestStatus.Info;
            entry.Category = HardwareTestCategory.CellularRf;
            return;
        }

        Match statusMatch = StatusRegex.Match(line);
        if (statusMatch.Success)
        {
            entry.RawStatus = statusMatch.Groups["status"].Value.Trim();
            entry.Status = NormalizeStatus(entry.RawStatus);

            // Worked example: "Mikrofon: PASS | 48kHz" gives the text before the token as
            // "Mikrofon" after the trailing ':' is trimmed, the status Pass, and the detail
            // "48kHz" after the leading '|' is trimmed.
            string beforeStatus = line[..statusMatch.Index].Trim().TrimEnd(':', '|').Trim();
            string afterStatus = line[(statusMatch.Index + statusMatch.Length)..].Trim();
            entry.TestName = ExtractTestName(beforeStatus);
            entry.Detail = afterStatus.TrimStart('|', ':').Trim();
            return;
        }

        // This rule applies only when no status word is found. The index must be > 0, so a line
        // starting with ':' falls to the last rule and the whole line becomes the test name.
        int separatorIndex = line.IndexOf(':');
        if (separatorIndex > 0)
        {
            entry.TestName = line[..separatorIndex].Trim();
            entry.Detail = line[(separatorIndex + 1)..].Trim();
            entry.RawStatus = "INFO";
            entry.Status = HardwareTestStatus.Info;
            return;
        }

        entry.TestName = line;
        entry.RawStatus = "INFO";
        entry.Status = HardwareTestStatus.Info;
    }

    /// <summary>
    /// Returns "Genel" when the status word opens the line and so no name text comes before it.
    /// </summary>
    private static string ExtractTestName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Genel";
        }

        string cleaned = value.Trim();
        if (cleaned.EndsWith(":", StringComparison.Ordinal))
        {
            cleaned = cleaned[..^1].Trim();
        }

        return string.IsNullOrWhiteSpace(cleaned) ? "Genel" : cleaned;
    }

    /// <summary>
    /// Compares the trimmed upper-invariant form. Every token that StatusRegex can match maps to a
    /// specific value, and any other text, null or blank gives Unknown.
    /// </summary>
    public static HardwareTestStatus NormalizeStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return HardwareTestStatus.Unknown;
        }

        return status.Trim().ToUpperInvariant() switch
        {
            "PASS" or "OK" => HardwareTestStatus.Pass,
            "FAIL" => HardwareTestStatus.Fail,
            "SKIP" or "SKIPPED" => HardwareTestStatus.Skipped,
            "PERMISSION_MISSING" or "PERMISSION_DENIED" or "PERMISSION_REQUIRED" => HardwareTestStatus.PermissionMissing,
            "RESTRICTED_BY_OS" => HardwareTestStatus.RestrictedByOs,
            "NOT_SUPPORTED" => HardwareTestStatus.NotSupported,
            "ENVIRONMENT_REQUIRED" or "ENV_REQUIRED" => HardwareTestStatus.EnvironmentRequired,
            "MANUAL_REQUIRED" or "USER_CONFIRM_REQUIRED" => HardwareTestStatus.ManualRequired,
            "TIMEOUT" => HardwareTestStatus.Timeout,
            "CAPABILITY_ONLY" => HardwareTestStatus.CapabilityOnly,
            "WARN" or "WARNING" => HardwareTestStatus.Warning,
            "INFO" => HardwareTestStatus.Info,
            _ => HardwareTestStatus.Unknown
        };
    }

    /// <summary>
    /// Sets IsRfDetail. Only the "[RF]" and "RF-" checks look at the start of the line, while
    /// "SIM=" and "Baseband=" match anywhere in it.
    /// </summary>
    private static bool IsRfLine(string line)
    {
        return line.StartsWith("[RF]", StringComparison.OrdinalIgnoreCase)
               || line.Contains("SIM=", StringComparison.OrdinalIgnoreCase)
               || line.Contains("Baseband=", StringComparison.OrdinalIgnoreCase)
               || line.StartsWith("RF-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats null, blank and the listed placeholder words, compared case-insensitively after
    /// trimming, as "no value", which keeps a Baseband entry at Info.
    /// </summary>
    private static bool IsMissingRfValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        string trimmed = value.Trim();
        return trimmed.Equals("-", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("null", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("unknown", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("unavailable", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("not available", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("n/a", StringComparison.OrdinalIgnoreCase);
    }

    public static HardwareTestCategory ResolveCategory(string testName, string message)
    {
        // The name and the message are joined and lower-cased, then checked with plain substring
        // tests in a fixed order, and the first group that matches wins. For example, "Speaker mic
        // check" gives AudioMicrophone because the microphone group is tested before the speaker
        // group.
        string haystack = $"{testName} {message}".ToLowerInvariant();
        if (haystack.Contains("mic") || haystack.Contains("mikrofon"))
        {
            return HardwareTestCategory.AudioMicrophone;
        }

        if (haystack.Contains("speaker") || haystack.Contains("hoparlor") || haystack.Contains("audio"))
        {
            return HardwareTestCategory.SpeakerAudio;
        }

        if (haystack.Contains("touch") || haystack.Contains("display") || haystack.Contains("ekran"))
        {
            return HardwareTestCategory.DisplayTouch;
        }

        if (haystack.Contains("wi-fi") || haystack.Contains("wifi") || haystack.Contains("bluetooth"))
        {
            return HardwareTestCategory.WifiBluetooth;
        }

        // Because these are substring tests, "rf" also matches any longer word that contains those
        // letters, so moving this group changes the results of the groups below it.
        if (haystack.Contains("sim=") || haystack.Contains("baseband") || haystack.Contains("rf") || haystack.Contains("cellular") || haystack.Contains("operator"))
        {
            return HardwareTestCategory.CellularRf;
        }

        if (haystack.Contains("gps") || haystack.Contains("gnss"))
        {
            return HardwareTestCategory.GpsGnss;
        }

        if (haystack.Contains("nfc") || haystack.Contains("uwb"))
        {
            return HardwareTestCategory.NfcUwb;
        }

        if (haystack.Contains("sensor") || haystack.Contains("sensör") || haystack.Contains("sensÃ¶r") || haystack.Contains("sensoru") || haystack.Contains("sensörü") || haystack.Contains("ivme") || haystack.Contains("ivmeolcer") || haystack.Contains("ivmeölçer") || haystack.Contains("gyro") || haystack.Contains("jiroskop"))
        {
            return HardwareTestCategory.Sensors;
        }

        if (haystack.Contains("battery") || haystack.Contains("batarya") || haystack.Contains("usb") || haystack.Contains("charging"))
        {
            return HardwareTestCategory.BatteryUsb;
        }

        if (haystack.Contains("cpu") || haystack.Contains("ram") || haystack.Contains("ufs") || haystack.Contains("depolama") || haystack.Contains("storage"))
        {
            return HardwareTestCategory.CpuRamStorage;
        }

        if (haystack.Contains("biometric") || haystack.Contains("biyometri") || haystack.Contains("fingerprint") || haystack.Contains("parmak"))
        {
            return HardwareTestCategory.Biometrics;
        }

        // Device keywords are checked last, so a more specific keyword anywhere in the text takes
        // priority. Text that matches no group gives Unknown.
        if (haystack.Contains("device") || haystack.Contains("cihaz"))
        {
            return HardwareTestCategory.GeneralDevice;
        }

        return HardwareTestCategory.Unknown;
    }
}
