/*
 * Collects a hardware test log from a connected Android device over ADB. It picks a device and
 * finds the newest session id by listing `hardware_test_log_*.txt` files in the resolver's
 * candidate folders. A `HardwareTestLogTransferCoordinator` then reads that session's remote
 * files, retrying until the log and a status or summary arrive, and builds the final result
 * through `Complete`. `RetryLast` skips the search and reuses the session id and serial from an
 * earlier transfer summary. Every path shares the same `_adb` instance and optional `_log`
 * callback.
 */
using SelriZa.Android.Models;
using SelriZa.Device.Interfaces;
using SelriZa.Device.Services;

namespace SelriZa.Android.Services;

public sealed class HardwareTestManualLogCollectorService
{
    /// <summary>
    /// Convenience constructor that builds its own `AdbCommandService`; tests or callers can pass
    /// another `IAdbCommandService` through the second constructor.
    /// </summary>
    public HardwareTestManualLogCollectorService(Action<string>? log = null)
        : this(new AdbCommandService(), log)
    {
    }

    private readonly IAdbCommandService _adb;
    private readonly HardwareTestDeviceLogPathResolver _pathResolver = new();
    private readonly Action<string>? _log;

    public HardwareTestManualLogCollectorService(IAdbCommandService adb, Action<string>? log = null)
    {
        _adb = adb;
        _log = log;
    }

    public HardwareTestLogTransferResult CollectLatest(CancellationToken cancellationToken = default)
    {
        // Only the first listed device is used, so with several phones attached the others are
        // ignored.
        var deviceId = _adb.GetConnectedDeviceIds().FirstOrDefault();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.Failed,
                Message = "Telefon ADB baglantisi bulunamadi."
            };
        }

        var sessionId = FindLatestSessionId(deviceId);
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.Failed,
                Message = "Cihazda donanim test log dosyasi bulunamadi."
            };
        }

        return CollectBySession(deviceId, sessionId, cancellationToken);
    }

    public HardwareTestLogTransferResult RetryLast(HardwareTestTransferSummary summary, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(summary.SessionId))
        {
            return new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.Failed,
                Message = "Son transfer bilgisi eksik. Cihazdan Log Cek secenegini kullanin."
            };
        }

        // Prefers the serial recorded in the earlier summary, so a retry targets the same phone;
        // it falls back to the first connected device only when none was recorded.
        var deviceId = string.IsNullOrWhiteSpace(summary.DeviceSerial)
            ? _adb.GetConnectedDeviceIds().FirstOrDefault() ?? string.Empty
            : summary.DeviceSerial;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.Failed,
                Message = "Telefon ADB baglantisi bulunamadi."
            };
        }

        return CollectBySession(deviceId, summary.SessionId, cancellationToken);
    }

    private HardwareTestLogTransferResult CollectBySession(string deviceId, string sessionId, CancellationToken cancellationToken)
    {
        var session = new HardwareTestLogTransferSession
        {
            DeviceSerial = deviceId,
            DeviceModel = GetDeviceModel(deviceId),
            SessionId = sessionId,
            StartedAt = DateTime.Now
        };

        var coordinator = new HardwareTestLogTransferCoordinator(_adb, _log);
        var remote = new HardwareTestLogTransferResult();
        // Makes at most 14 reads with a 500 ms sleep after each incomplete one, which waits up to
        // about 7 s. The loop stops early once log content exists together with status or summary
        // content, or when cancellation is requested. If all attempts come up short, `remote`
        // keeps the last partial read and is still passed to `Complete`.
        for (var attempt = 0; attempt < 14 && !cancellationToken.IsCancellationRequested; attempt++)
        {
            remote = coordinator.ReadRemoteFiles(deviceId, session, cancellationToken);
            if (!string.IsNullOrWhiteSpace(remote.RemoteLogContent) && (!string.IsNullOrWhiteSpace(remote.RemoteStatusContent) || !string.IsNullOrWhiteSpace(remote.RemoteSummaryContent)))
            {
                break;
            }

            Thread.Sleep(500);
        }

        // Exhausting the attempts still asks for `Completed`; `Complete` may nonetheless return
        // `Failed`, which the next check handles.
        var state = cancellationToken.IsCancellationRequested
            ? HardwareTestLogTransferState.Cancelled
            : HardwareTestLogTransferState.Completed;
        var result = coordinator.Complete(session, state, remote.RemoteLogContent, remote.RemoteSummaryContent);
        // Only a failure with no merged content is replaced by a generic message; the telemetry
        // path is kept so the attempt can still be traced. A failure that did produce merged
        // content is returned unchanged.
        if (result.State == HardwareTestLogTransferState.Failed && string.IsNullOrWhiteSpace(result.MergedContent))
        {
            return new HardwareTestLogTransferResult
            {
                State = HardwareTestLogTransferState.Failed,
                Message = "Cihazdan okunabilir donanim test logu alinamadi.",
                TelemetryPath = result.TelemetryPath
            };
        }

        return result;
    }

    private string FindLatestSessionId(string deviceId)
    {
        var sessions = new List<string>();
        foreach (var folder in _pathResolver.ResolveCandidateFolders())
        {
            // `ls -t` lists each folder newest-modified first, and stderr is discarded, so a
            // missing folder yields empty output instead of an error line. The trailing slash is
            // trimmed so the glob does not produce a double slash.
            var command = "sh -c 'ls -t \"" + folder.TrimEnd('/') + "\"/hardware_test_log_*.txt 2>/dev/null'";
            var output = _adb.ExecuteShellCommand(deviceId, command).Trim().Replace("\r", string.Empty);
            // Keeps at most the 20 newest files per folder.
            foreach (var path in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(20))
            {
                var sessionId = ExtractSessionId(path);
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    sessions.Add(sessionId);
                }
            }
        }

        // Across folders the winner is chosen by the session sort key, not by file time. Ids
        // differing only in case count once. An empty string comes back when nothing matched.
        return sessions.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(BuildSessionSortKey, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault() ?? string.Empty;
    }

    private static string ExtractSessionId(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var fileName = Path.GetFileName(path.Trim());
        const string prefix = "hardware_test_log_";
        const string suffix = ".txt";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Returns the text between the fixed prefix and `.txt`, e.g. `hardware_test_log_abc.txt`
        // gives `abc`; `hardware_test_log_.txt` gives an empty id, which the caller skips.
        return fileName.Substring(prefix.Length, fileName.Length - prefix.Length - suffix.Length);
    }

    private string GetDeviceModel(string deviceId)
    {
        try
        {
            // Falls back to the vendor model property. An empty result or any ADB exception yields
            // "unknown", so a model lookup never aborts the transfer.
            var model = _adb.ExecuteShellCommand(deviceId, "getprop ro.product.model").Trim();
            if (!string.IsNullOrWhiteSpace(model))
            {
                return model;
            }

            model = _adb.ExecuteShellCommand(deviceId, "getprop ro.product.vendor.model").Trim();
            return string.IsNullOrWhiteSpace(model) ? "unknown" : model;
        }
        catch
        {
            return "unknown";
        }
    }

    private static string BuildSessionSortKey(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return string.Empty;
        }

        // Uses the first 14 digits as the key, e.g. `S-12345678901234-9` gives `12345678901234`.
        // Ids with fewer than 14 digits fall back to the whole id, and both kinds are compared as
        // plain strings.
        var digits = new string(sessionId.Where(char.IsDigit).ToArray());
        return digits.Length >= 14 ? digits[..14] : sessionId;
    }
}
