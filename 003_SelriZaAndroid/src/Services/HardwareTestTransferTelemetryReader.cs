/*
 * Reads the JSON transfer reports kept in the shared application-data TransferTelemetry folder and
 * turns them into summaries. ReadLatest picks the newest report files by last write time and
 * parses each one through ReadSafe. ReadSafe fills the summary field by field using lenient
 * helpers that fall back to empty, false, zero or null. A missing device model is recovered from
 * the referenced log, and a user message is chosen from the final state. The public methods catch
 * errors and return an empty list or null instead of throwing.
 */
using System.Text.Json;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public sealed class HardwareTestTransferTelemetryReader
{
    /// <summary>
    /// Takes only the newest file, so if that one cannot be parsed the result is null rather than
    /// an older report.
    /// </summary>
    public HardwareTestTransferSummary? ReadLatest() => ReadLatest(1).FirstOrDefault();

    public IReadOnlyList<HardwareTestTransferSummary> ReadLatest(int maxCount)
    {
        try
        {
            var folder = GetTelemetryFolder();
            if (!Directory.Exists(folder))
            {
                return Array.Empty<HardwareTestTransferSummary>();
            }

            // Files are cut to maxCount before parsing, so unreadable ones drop out afterwards and
            // fewer summaries can come back. With maxCount 3 and the second-newest file corrupt,
            // the result has two summaries. A maxCount of zero or below still reads one file.
            return Directory.GetFiles(folder, "hardware-transfer-*.json")
                .OrderByDescending(File.GetLastWriteTime)
                .Take(Math.Max(1, maxCount))
                .Select(ReadSafe)
                .Where(x => x is not null)
                .Cast<HardwareTestTransferSummary>()
                .ToList();
        }
        catch
        {
            return Array.Empty<HardwareTestTransferSummary>();
        }
    }

    public string? FindLatestLogPath()
    {
        var latest = ReadLatest();
        // Null unless the newest summary names a log file that still exists on disk.
        return string.IsNullOrWhiteSpace(latest?.FinalLogPath) || !File.Exists(latest.FinalLogPath)
            ? null
            : latest.FinalLogPath;
    }

    /// <summary>
    /// Any read or parse error returns null, which ReadLatest filters out.
    /// </summary>
    private static HardwareTestTransferSummary? ReadSafe(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var summary = new HardwareTestTransferSummary
            {
                SessionId = ReadString(root, "sessionId"),
                DeviceSerial = ReadString(root, "deviceSerial"),
                DeviceModel = ReadString(root, "deviceModel"),
                StartedAt = ReadDate(root, "startedAt"),
                FinishedAt = ReadDate(root, "finishedAt"),
                FinalState = ReadString(root, "finalState"),
                FinalFolder = ReadString(root, "finalFolder"),
                FinalLogPath = ReadString(root, "finalLogPath"),
                IsPartial = ReadBool(root, "isPartial"),
                IsUsableForAnalysis = ReadBool(root, "isUsableForAnalysis"),
                TestLineCount = ReadInt(root, "testLineCount"),
                LogcatFallbackUsed = ReadBool(root, "logcatFallbackUsed"),
                StatusFileRead = ReadBool(root, "statusFileRead"),
                SummaryFileRead = ReadBool(root, "summaryFileRead"),
                HardFailureReason = ReadString(root, "hardFailureReason"),
                WarningMessages = ReadStringArray(root, "warningMessages"),
                ErrorMessages = ReadStringArray(root, "errorMessages"),
                SourceTelemetryPath = path
            };

            // A blank deviceModel falls back to the header or file name of the log named by
            // finalLogPath.
            if (string.IsNullOrWhiteSpace(summary.DeviceModel))
            {
                summary.DeviceModel = ExtractDeviceModel(summary.FinalLogPath);
            }

            summary.UserMessage = BuildUserMessage(summary);
            return summary;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order matters here: Completed and CompletedWithWarnings take priority even when IsPartial is
    /// set. Next comes Partial or the IsPartial flag, then Failed, then Cancelled, and anything
    /// else gets the fallback text. FinalState is never null, because ReadString returns an empty
    /// string instead.
    /// </summary>
    private static string BuildUserMessage(HardwareTestTransferSummary summary)
    {
        if (summary.FinalState.Equals("Completed", StringComparison.OrdinalIgnoreCase) ||
            summary.FinalState.Equals("CompletedWithWarnings", StringComparison.OrdinalIgnoreCase))
        {
            return "Son donanim test logu basariyla alindi.";
        }

        if (summary.FinalState.Equals("Partial", StringComparison.OrdinalIgnoreCase) || summary.IsPartial)
        {
            return "Son log kismi alindi, analiz yapilabilir ancak test tamamlanmamis olabilir.";
        }

        if (summary.FinalState.Equals("Failed", StringComparison.OrdinalIgnoreCase))
        {
            return "Son transfer basarisiz. Cihaz baglantisini kontrol edip tekrar deneyin.";
        }

        if (summary.FinalState.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return "Son transfer iptal edildi. Alinan kismi log varsa analiz edilebilir.";
        }

        return "Son transfer durumu okunamadi.";
    }

    /// <summary>
    /// Must match the folder HardwareTestTransferTelemetryService writes to, or no reports are
    /// found.
    /// </summary>
    private static string GetTelemetryFolder()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SelriZa",
            "HardwareTestLogs",
            "TransferTelemetry");

    /// <summary>
    /// Gives an empty string, never null, when the property is missing or not a JSON string.
    /// </summary>
    private static string ReadString(JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// True only for a JSON true; GetBoolean is reached only after the kind is confirmed boolean.
    /// </summary>
    private static bool ReadBool(JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var property)
           && property.ValueKind is JsonValueKind.True or JsonValueKind.False
           && property.GetBoolean();

    /// <summary>
    /// A missing property, or a number with a fraction or outside the Int32 range, gives 0.
    /// </summary>
    private static int ReadInt(JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var property) && property.TryGetInt32(out var value)
            ? value
            : 0;

    /// <summary>
    /// Parsed with the current culture; a missing, non-string or unparseable value gives null.
    /// </summary>
    private static DateTime? ReadDate(JsonElement root, string propertyName)
        => root.TryGetProperty(propertyName, out var property)
           && property.ValueKind == JsonValueKind.String
           && DateTime.TryParse(property.GetString(), out var value)
            ? value
            : null;

    /// <summary>
    /// Keeps only non-blank string items, in their original order.
    /// </summary>
    private static List<string> ReadStringArray(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            return new List<string>();
        }

        return property.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString() ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    /// <summary>
    /// First looks for a '# DeviceModel=' line, matched in any case, among the first 20 log lines.
    /// Failing that, it splits the file name after 'hardware-test-' on dashes and needs at least
    /// six parts, so 'hardware-test-a-b-c-M1-d-e.log' gives 'M1'. Any error gives an empty string.
    /// </summary>
    private static string ExtractDeviceModel(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                foreach (var line in File.ReadLines(path).Take(20))
                {
                    const string prefix = "# DeviceModel=";
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return line[prefix.Length..].Trim();
                    }
                }
            }

            var file = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(file))
            {
                return string.Empty;
            }

            if (!file.StartsWith("hardware-test-", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            var parts = file["hardware-test-".Length..]
                .Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length >= 6 ? parts[3] : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
