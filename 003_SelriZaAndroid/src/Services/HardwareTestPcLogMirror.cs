/*
 * Writes a per-transfer text copy of a hardware test log on the PC. `Start` builds a unique,
 * filename-safe path from the device model and serial, then writes `# Name=value` header lines.
 * `Append` adds each line under a lock and opens the file anew on every call. `FindLatestSavedLog`
 * scans the Raw, Partial and FailedTransfers folders for the most recently written log.
 */
using System.Text;

namespace SelriZa.Android.Services;

/// <summary>
/// Append-only raw copy of a transfer under CommonApplicationData/SelriZa/HardwareTestLogs/Raw.
/// Each Append opens and closes the file, so Dispose has nothing to release.
/// </summary>
public sealed class HardwareTestPcLogMirror : IDisposable
{
    private readonly string _path;
    private readonly Action<string>? _log;
    private readonly object _lock = new();
    /// <summary>
    /// Set on the first write failure and never cleared; it is read outside the lock.
    /// </summary>
    private bool _disabled;

    private HardwareTestPcLogMirror(string path, Action<string>? log)
    {
        _path = path;
        _log = log;
    }

    public string Path => _path;

    public static HardwareTestPcLogMirror Start(string? deviceSerial, string? deviceModel, Action<string>? log)
    {
        // A missing serial or model becomes "unknown" before it is made safe for a file name.
        var safeSerial = MakeSafeFilePart(string.IsNullOrWhiteSpace(deviceSerial) ? "unknown" : deviceSerial);
        var safeModel = MakeSafeFilePart(string.IsNullOrWhiteSpace(deviceModel) ? "unknown" : deviceModel);
        var root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "HardwareTestLogs", "Raw");
        // Not wrapped in a try, so a failure to create the folder propagates out of `Start`,
        // unlike write failures in `Append`.
        Directory.CreateDirectory(root);
        var mirror = new HardwareTestPcLogMirror(CreateUniquePath(root, safeModel, safeSerial), log);
        // These header lines use the `# Name=value` form that `HardwareTestReportBuilder` looks
        // for in the first 30 lines of a log.
        mirror.Append("# SelriZa Hardware Test Log");
        mirror.Append("# CreatedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        mirror.Append("# DeviceModel=" + safeModel);
        mirror.Append("# DeviceSerial=" + safeSerial);
        return mirror;
    }

    /// <summary>
    /// Alias that returns the same result as `FindLatestSavedLog`.
    /// </summary>
    public static string? FindLatestRawLog()
        => FindLatestSavedLog();

    public static string? FindLatestSavedLog()
    {
        var commonRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "HardwareTestLogs");
        // Returns the newest `hardware-test-*.txt` or `.log` file by last write time across
        // whichever folders exist, or null when there are none.
        return new[]
            {
                System.IO.Path.Combine(commonRoot, "Raw"),
                System.IO.Path.Combine(commonRoot, "Partial"),
                System.IO.Path.Combine(commonRoot, "FailedTransfers")
            }
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.GetFiles(folder, "hardware-test-*.txt")
                .Concat(Directory.GetFiles(folder, "hardware-test-*.log")))
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
    }

    public void Append(string? line)
    {
        // Null or whitespace-only lines are dropped, so blank separator lines never reach the
        // file.
        if (_disabled || string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        try
        {
            lock (_lock)
            {
                File.AppendAllText(_path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // A single failure turns the mirror off for the rest of this instance; later lines are
            // silently skipped, and the log callback fires only this once.
            _disabled = true;
            _log?.Invoke("Donanim test log dosyasi yazilamadi: " + ex.Message);
        }
    }

    public void Dispose()
    {
    }

    private static string MakeSafeFilePart(string value)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Each invalid file-name character becomes `_`, e.g. `A/B` becomes `A_B`; a value that is
        // blank after trimming becomes "unknown".
        var safe = new string(value.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    private static string CreateUniquePath(string folder, string safeModel, string safeSerial)
    {
        // A millisecond timestamp keeps names distinct in most cases. On a collision it tries
        // suffixes -1 through -99, then falls back to a GUID.
        var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var path = System.IO.Path.Combine(folder, $"hardware-test-{timestamp}-{safeModel}-{safeSerial}.txt");
        if (!File.Exists(path))
        {
            return path;
        }

        for (var index = 1; index < 100; index++)
        {
            path = System.IO.Path.Combine(folder, $"hardware-test-{timestamp}-{safeModel}-{safeSerial}-{index}.txt");
            if (!File.Exists(path))
            {
                return path;
            }
        }

        return System.IO.Path.Combine(folder, $"hardware-test-{timestamp}-{safeModel}-{safeSerial}-{Guid.NewGuid():N}.txt");
    }
}
