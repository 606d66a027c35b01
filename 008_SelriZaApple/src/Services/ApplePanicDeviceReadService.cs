/*
 * Reads panic logs from a connected Apple device by running the libimobiledevice command-line
 * tools as child processes. ReadAvailableLogs first looks for an attached device through
 * MediaDevices or the CLI runner, but only to name it in messages. It then resolves three tools,
 * lists device ids and takes the first one. Next it fetches that device's name, wipes and
 * recreates a per-device cache folder, and exports crash reports into it. Non-panic files and
 * empty folders are then deleted from the cache, and the files left become log items, deduplicated
 * and sorted newest first. Failure paths return a result carrying a message instead of throwing,
 * while RunProcess rethrows cancellation.
 */
using System.Diagnostics;
using System.IO;
using MediaDevices;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicDeviceReadService
{
    /// <summary>
    /// 120000 ms is two minutes, used for listing and exporting; the device-name lookup passes its
    /// own 10-second limit.
    /// </summary>
    private const int ToolTimeoutMs = 120000;
    /// <summary>
    /// Only used here for tool path lookup; the static TryGetConnectedAppleDeviceName creates its
    /// own runner.
    /// </summary>
    private readonly AppleCliToolRunner _toolRunner = new();

    public Task<AppleDevicePanicReadResult> ReadAvailableLogsAsync(CancellationToken cancellationToken = default)
    {
        // The work is synchronous process handling, so it runs on a thread-pool thread; the token
        // given to Task.Run only stops a start that is already canceled.
        return Task.Run(() => ReadAvailableLogs(cancellationToken), cancellationToken);
    }

    private AppleDevicePanicReadResult ReadAvailableLogs(CancellationToken cancellationToken)
    {
        var result = new AppleDevicePanicReadResult();
        cancellationToken.ThrowIfCancellationRequested();

        // The detected name only shapes the failure messages; the tool pipeline below does not
        // depend on it.
        string? loadedDeviceName = TryGetConnectedAppleDeviceName();

        // All three tools are required; the short-circuit means the remaining tools are not
        // resolved once one is missing.
        if (!TryResolveToolPath("idevice_id", out var idevicePath)
            || !TryResolveToolPath("ideviceinfo", out var ideviceInfoPath)
            || !TryResolveToolPath("idevicecrashreport", out var ideviceCrashReportPath))
        {
            result.DeviceName = loadedDeviceName ?? string.Empty;
            result.Message = !string.IsNullOrWhiteSpace(loadedDeviceName)
                ? $"{loadedDeviceName} algilandi ancak Apple cihaz okuma araci bulunamadi. idevice/libimobiledevice araclari gereklidir. Manuel ice aktarma kullanilabilir."
                : "Apple cihaz okuma araci bulunamadi. Manuel ice aktarma kullanilabilir.";
            return result;
        }

        bool deviceCountedAsLoaded = !string.IsNullOrWhiteSpace(loadedDeviceName);

        // Tries "-l" first and then "--list"; the fallback replaces the first result only when it
        // succeeded with output, otherwise the original result is checked below.
        var listResult = RunProcess(idevicePath, "-l", ToolTimeoutMs, cancellationToken);
        if (!listResult.Success || string.IsNullOrWhiteSpace(listResult.StandardOutput))
        {
            var fallbackListResult = RunProcess(idevicePath, "--list", ToolTimeoutMs, cancellationToken);
            if (fallbackListResult.Success && !string.IsNullOrWhiteSpace(fallbackListResult.StandardOutput))
            {
                listResult = fallbackListResult;
            }
        }

        // A successful run with empty output passes here and is caught by the empty-list check
        // instead.
        if (!listResult.Success)
        {
            result.DeviceName = loadedDeviceName ?? string.Empty;
            result.Message = deviceCountedAsLoaded
                ? "Cihaz algilandi ancak trust veya erisim onayi eksik olabilir. Manuel ice aktarma kullanilabilir."
                : "Bagli Apple cihaz bulunamadi. Manuel ice aktarma kullanilabilir.";
            return result;
        }

        // One id per line, with blank lines dropped; "abc\r\n\r\ndef\n" gives ["abc", "def"].
        var deviceIds = listResult.StandardOutput
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        if (deviceIds.Count == 0)
        {
            result.DeviceName = loadedDeviceName ?? string.Empty;
            result.Message = deviceCountedAsLoaded
                ? "Cihaz algilandi ancak trust veya erisim onayi eksik olabilir. Manuel ice aktarma kullanilabilir."
                : "Bagli Apple cihaz bulunamadi. Manuel ice aktarma kullanilabilir.";
            return result;
        }

        // When several devices are connected, only the first listed one is read.
        var deviceId = deviceIds[0];
        var deviceName = GetDeviceName(ideviceInfoPath, deviceId, cancellationToken);
        // The cache is emptied before export, so files from an earlier run should not show up in
        // this listing.
        var exportRoot = PrepareExportDirectory(deviceId);

        var exportResult = ExportCrashReports(ideviceCrashReportPath, deviceId, exportRoot, cancellationToken);
        if (!exportResult.Success)
        {
            result.DeviceId = deviceId;
            result.DeviceName = deviceName;
            // Stderr and stdout are merged onto one line, so the keyword test and the message both
            // see a single text.
            var errorText = CollapseToolText($"{exportResult.StandardError} {exportResult.StandardOutput}");
            result.Message = IsTrustOrAccessError(errorText)
                ? "Cihaz bagli ancak trust veya erisim sorunu olabilir. Manuel ice aktarma kullanilabilir."
                : (string.IsNullOrWhiteSpace(errorText)
                    ? "Cihazdan panic log okuma basarisiz oldu. Manuel ice aktarma kullanilabilir."
                    : $"Cihazdan panic log okuma basarisiz oldu: {errorText}");
            return result;
        }

        // Runs before listing so the cache keeps only panic files; IsPanicLogFile is applied again
        // below because a failed delete leaves the file in place.
        RemoveNonPanicFilesFromLocalCache(exportRoot);

        // Files with the same name, same second and same size, even in different subfolders,
        // collapse to one item. Within a group the newest and then the largest is kept. The final
        // order is newest first, with ties ordered by name ignoring case.
        var logs = Directory.Exists(exportRoot)
            ? Directory.GetFiles(exportRoot, "*", SearchOption.AllDirectories)
                .Where(IsPanicLogFile)
                .Select(x => BuildLogItem(deviceId, deviceName, x))
                .Where(x => x != null)!
                .Cast<AppleDevicePanicLogItem>()
                .GroupBy(x => BuildDuplicateKey(x), StringComparer.OrdinalIgnoreCase)
                .Select(g => g
                    .OrderByDescending(x => x.LastModified ?? DateTime.MinValue)
                    .ThenByDescending(x => x.FileSizeBytes)
                    .First())
                .OrderByDescending(x => x.LastModified ?? DateTime.MinValue)
                .ThenBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : new List<AppleDevicePanicLogItem>();

        // Success needs at least one panic log, so a successful export with no panic files still
        // yields Success false and a message naming the cache folder.
        result.Success = logs.Count > 0;
        result.DeviceId = deviceId;
        result.DeviceName = deviceName;
        result.Logs = logs;
        result.Message = logs.Count > 0
            ? $"{deviceName} bulundu. {logs.Count} panic log listelendi."
            : $"Cihaz baglandi ancak panic log bulunamadi. Okunan klasor: {exportRoot}";

        return result;
    }

    /// <summary>
    /// First exports with -u for the chosen id; on any failure it retries once without -u, leaving
    /// device selection to the tool.
    /// </summary>
    private static ProcessRunResult ExportCrashReports(
        string ideviceCrashReportPath,
        string deviceId,
        string exportRoot,
        CancellationToken cancellationToken)
    {
        var primary = RunProcess(
            ideviceCrashReportPath,
            $"-e -k -u {QuoteArgument(deviceId)} {QuoteArgument(exportRoot)}",
            ToolTimeoutMs,
            cancellationToken);
        if (primary.Success)
        {
            return primary;
        }

        return RunProcess(
            ideviceCrashReportPath,
            $"-e -k {QuoteArgument(exportRoot)}",
            ToolTimeoutMs,
            cancellationToken);
    }

    /// <summary>
    /// Queries the DeviceName key with a 10-second limit and returns the first output line,
    /// trimmed; failure or blank output falls back to a fixed generic name.
    /// </summary>
    private static string GetDeviceName(string ideviceInfoPath, string deviceId, CancellationToken cancellationToken)
    {
        var result = RunProcess(
            ideviceInfoPath,
            $"-u {QuoteArgument(deviceId)} -k DeviceName",
            timeoutMs: 10000,
            cancellationToken);

        var candidate = result.Success
            ? result.StandardOutput
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()
            : null;
        if (!string.IsNullOrWhiteSpace(candidate))
        {
            return candidate!.Trim();
        }

        return "Apple Cihaz";
    }

    /// <summary>
    /// The folder is LocalApplicationData\SelriZa\ApplePanicCache\&lt;deviceId&gt;. A failed delete
    /// is ignored, so files locked from an earlier run can remain, and CreateDirectory then
    /// succeeds on the existing folder.
    /// </summary>
    private static string PrepareExportDirectory(string deviceId)
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelriZa",
            "ApplePanicCache",
            deviceId);

        if (Directory.Exists(root))
        {
            try
            {
                Directory.Delete(root, recursive: true);
            }
            catch
            {
            }
        }

        Directory.CreateDirectory(root);
        return root;
    }

    private bool TryResolveToolPath(string toolName, out string toolPath)
    {
        return _toolRunner.TryGetToolPath(toolName, out toolPath);
    }

    /// <summary>
    /// Runs one tool and captures its output. Failures become a result with Success false and the
    /// error text. A timeout kills the whole process tree, and cancellation is rethrown.
    /// </summary>
    private static ProcessRunResult RunProcess(string fileName, string arguments, int timeoutMs, CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(fileName) ?? AppContext.BaseDirectory
            };

            // The tool's folder is put in front of PATH with a ';' separator, so files sitting
            // next to the executable can be found by the child process.
            var toolDirectory = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrWhiteSpace(toolDirectory) && Directory.Exists(toolDirectory))
            {
                var existingPath = process.StartInfo.EnvironmentVariables["PATH"] ?? string.Empty;
                process.StartInfo.EnvironmentVariables["PATH"] = $"{toolDirectory};{existingPath}";
            }

            process.Start();
            // Both streams are read asynchronously before waiting, so a tool that fills a pipe
            // buffer cannot stall while nobody reads it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(timeoutMs))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return new ProcessRunResult
                {
                    Success = false,
                    StandardError = "Process timeout"
                };
            }

            // Cancellation is only observed after the process exits, so a canceled call can still
            // wait up to the full timeout.
            cancellationToken.ThrowIfCancellationRequested();

            var stdoutText = stdoutTask.GetAwaiter().GetResult();
            var stderrText = stderrTask.GetAwaiter().GetResult();

            return new ProcessRunResult
            {
                Success = process.ExitCode == 0,
                StandardOutput = stdoutText,
                StandardError = stderrText
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation reaches the caller's task instead of turning into a
            // failed result like other exceptions.
            throw;
        }
        catch (Exception ex)
        {
            return new ProcessRunResult
            {
                Success = false,
                StandardError = ex.Message
            };
        }
    }

    /// <summary>
    /// Picks the first MediaDevices entry whose description contains iphone, ipad or apple,
    /// ignoring case. It returns the trimmed description, otherwise the device id, otherwise a
    /// generic name. If no device matches, null comes back at once; the CLI runner probe is reached
    /// only when the enumeration throws.
    /// </summary>
    private static string? TryGetConnectedAppleDeviceName()
    {
        try
        {
            var appleDevice = MediaDevice.GetDevices()
                .FirstOrDefault(x => ((x.Description ?? string.Empty).ToLowerInvariant().Contains("iphone")
                    || (x.Description ?? string.Empty).ToLowerInvariant().Contains("ipad")
                    || (x.Description ?? string.Empty).ToLowerInvariant().Contains("apple")));
            if (appleDevice == null)
            {
                return null;
            }

            var description = (appleDevice.Description ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                description = (appleDevice.DeviceId ?? string.Empty).Trim();
            }

            return string.IsNullOrWhiteSpace(description) ? "Apple Cihaz" : description;
        }
        catch
        {
        }

        try
        {
            var runner = new AppleCliToolRunner();
            if (runner.TryDetectPhysicalAppleDevice(out var displayText))
            {
                return displayText;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Takes size and write time from FileInfo when the file exists; otherwise the size is 0 and
    /// the time comes from TryGetLastWriteTime. Any exception still yields an item, so no file is
    /// lost at this step.
    /// </summary>
    private static AppleDevicePanicLogItem? BuildLogItem(string deviceId, string deviceName, string path)
    {
        try
        {
            var file = new FileInfo(path);

            return new AppleDevicePanicLogItem
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                FileName = Path.GetFileName(path),
                LocalPath = path,
                LastModified = file.Exists ? file.LastWriteTime : TryGetLastWriteTime(path),
                FileSizeBytes = file.Exists ? file.Length : 0,
                FileExtension = GetFriendlyExtension(path)
            };
        }
        catch
        {
            return new AppleDevicePanicLogItem
            {
                DeviceId = deviceId,
                DeviceName = deviceName,
                FileName = Path.GetFileName(path),
                LocalPath = path,
                LastModified = TryGetLastWriteTime(path),
                FileSizeBytes = 0,
                FileExtension = GetFriendlyExtension(path)
            };
        }
    }

    /// <summary>
    /// Folders are rejected. A name matches with a ".panic" extension or with "panic" anywhere in
    /// it, ignoring case, so "panic-full-x.ips" matches and "JetsamEvent.ips" does not.
    /// </summary>
    private static bool IsPanicLogFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path))
        {
            return false;
        }

        var name = Path.GetFileName(path);
        return string.Equals(Path.GetExtension(name), ".panic", StringComparison.OrdinalIgnoreCase)
            || name.Contains("panic", StringComparison.OrdinalIgnoreCase);
    }

    private static void RemoveNonPanicFilesFromLocalCache(string exportRoot)
    {
        if (!Directory.Exists(exportRoot))
        {
            return;
        }

        // Failed deletes are ignored; such files are filtered out again when the logs are listed.
        foreach (var filePath in Directory.GetFiles(exportRoot, "*", SearchOption.AllDirectories))
        {
            if (!IsPanicLogFile(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch
                {
                }
            }
        }

        // Longest paths first puts children before their parents, so a parent can be removed in
        // the same pass once its emptied subfolders are gone.
        var directories = Directory.GetDirectories(exportRoot, "*", SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length);

        foreach (var directoryPath in directories)
        {
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
                {
                    // A non-recursive delete, which applies only after the check above found the
                    // folder empty.
                    Directory.Delete(directoryPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Keeps the double extension whole: "a.ips.synced" yields ".ips.synced" rather than ".synced".
    /// </summary>
    private static string GetFriendlyExtension(string path)
    {
        if (Path.GetFileName(path).EndsWith(".ips.synced", StringComparison.OrdinalIgnoreCase))
        {
            return ".ips.synced";
        }

        return Path.GetExtension(path);
    }

    /// <summary>
    /// The key is name|time to the second|size, with "nomod" used when no time is known; callers
    /// group these keys ignoring case.
    /// </summary>
    private static string BuildDuplicateKey(AppleDevicePanicLogItem item)
    {
        var modifiedKey = item.LastModified?.ToString("yyyyMMddHHmmss") ?? "nomod";
        return $"{item.FileName}|{modifiedKey}|{item.FileSizeBytes}";
    }

    /// <summary>
    /// Lowercases the text and searches for fixed substrings tied to pairing, lockdownd, a locked
    /// device or a connection failure; blank text returns false.
    /// </summary>
    private static bool IsTrustOrAccessError(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.ToLowerInvariant();
        return normalized.Contains("trust")
            || normalized.Contains("pair")
            || normalized.Contains("lockdownd")
            || normalized.Contains("invalid hostid")
            || normalized.Contains("device is locked")
            || normalized.Contains("could not connect")
            || normalized.Contains("please unlock");
    }

    /// <summary>
    /// Splits on CR, LF and tab, trims each piece and joins them with single spaces; "a\r\n  b\tc"
    /// becomes "a b c".
    /// </summary>
    private static string CollapseToolText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        return string.Join(" ",
            text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x)))
            .Trim();
    }

    private static string QuoteArgument(string? value)
    {
        // Wraps the value in double quotes and backslash-escapes inner quotes, so ab"c becomes
        // "ab\"c"; null becomes "".
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }

    private static DateTime? TryGetLastWriteTime(string path)
    {
        try
        {
            return File.GetLastWriteTime(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On a timeout or an exception, StandardError holds the reason and StandardOutput stays empty.
    /// </summary>
    private sealed class ProcessRunResult
    {
        public bool Success { get; set; }
        public string StandardOutput { get; set; } = string.Empty;
        public string StandardError { get; set; } = string.Empty;
    }
}
