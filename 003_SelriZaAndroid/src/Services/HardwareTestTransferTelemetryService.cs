/*
 * Writes one JSON report per log transfer, built from the session, the result and the remote-read
 * telemetry, into the folder HardwareTestTransferTelemetryReader scans. The file name starts with
 * the 'hardware-transfer-' prefix the reader searches for, followed by a millisecond timestamp and
 * the sanitized device model, serial and session id. Save returns the written path, or null on any
 * failure.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public sealed class HardwareTestTransferTelemetryService
{
    public string? Save(
        HardwareTestLogTransferSession session,
        HardwareTestLogTransferResult result,
        HardwareTestRemoteReadTelemetry telemetry)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SelriZa",
                "HardwareTestLogs",
                "TransferTelemetry");

            Directory.CreateDirectory(folder);

            var file = Path.Combine(
                folder,
                $"hardware-transfer-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{MakeSafeFilePart(session.DeviceModel)}-{MakeSafeFilePart(session.DeviceSerial)}-{MakeSafeFilePart(session.SessionId)}.json");

            // The keys match what the reader looks up; attempts, remoteCandidates, retryAttempts
            // and similar fields are written but not read back. finishedAt is the save time.
            // Warnings from telemetry and validation are merged, with exact duplicates removed.
            var report = new
            {
                sessionId = session.SessionId,
                deviceSerial = session.DeviceSerial,
                deviceModel = session.DeviceModel,
                startedAt = session.StartedAt,
                finishedAt = DateTime.Now,
                finalState = result.State.ToString(),
                finalFolder = GetFolderName(result.LocalPath),
                finalLogPath = result.LocalPath,
                attempts = telemetry.Attempts,
                remoteCandidates = telemetry.RemoteCandidates,
                selectedRemotePath = telemetry.SelectedRemotePath,
                statusFileRead = telemetry.StatusFileRead,
                summaryFileRead = telemetry.SummaryFileRead,
                logcatFallbackUsed = telemetry.LogcatFallbackUsed,
                adbState = telemetry.AdbState.ToString(),
                validationState = result.Validation?.State.ToString(),
                testLineCount = result.Validation?.TestLineCount ?? 0,
                warningMessages = telemetry.WarningMessages
                    .Concat(result.Validation?.Warnings ?? Enumerable.Empty<string>())
                    .Distinct()
                    .ToList(),
                errorMessages = telemetry.ErrorMessages,
                isPartial = result.State == HardwareTestLogTransferState.Partial,
                isUsableForAnalysis = result.Validation?.IsUsable == true,
                retryAttempts = telemetry.RetryAttempts,
                softMissCount = telemetry.SoftMissCount,
                hardFailureReason = telemetry.HardFailureReason
            };

            // Null values, such as validationState when there is no validation, are omitted, and
            // the reader treats missing keys as defaults.
            var options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };

            File.WriteAllText(file, JsonSerializer.Serialize(report, options), Encoding.UTF8);
            return file;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the log's parent directory name, so C:\logs\run1\a.txt gives run1.
    /// </summary>
    private static string GetFolderName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return new DirectoryInfo(Path.GetDirectoryName(path) ?? string.Empty).Name;
    }

    /// <summary>
    /// Blank input becomes 'unknown'; otherwise the value is trimmed and each invalid file-name
    /// character is replaced, so 'A/B' becomes 'A_B'.
    /// </summary>
    private static string MakeSafeFilePart(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim())
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }
}
