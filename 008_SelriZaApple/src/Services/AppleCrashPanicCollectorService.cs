/*
 * Copies crash and panic reports from a connected Apple device into a timestamped desktop folder
 * using the idevicecrashreport command-line tool, then classifies the files found there.
 * CollectAsync runs the blocking Collect on the thread pool. Collect checks tool presence, device
 * id and trust in that order and returns a restricted result at the first failure. After the tool
 * runs, the status depends first on whether any files landed in the folder and only then on the
 * tool's success flag.
 */
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class AppleCrashPanicCollectorService
{
    /// <summary>
    /// Each service instance owns its own runner.
    /// </summary>
    private readonly AppleCliToolRunner _toolRunner = new();

    public Task<AppleCrashPanicCollectionResult> CollectAsync(AppleDeviceInfoResult deviceInfo, CancellationToken cancellationToken)
    {
        // The token also goes to Task.Run, so an already-cancelled token yields a cancelled task
        // without running Collect.
        return Task.Run(() => Collect(deviceInfo, cancellationToken), cancellationToken);
    }

    private AppleCrashPanicCollectionResult Collect(AppleDeviceInfoResult deviceInfo, CancellationToken cancellationToken)
    {
        var result = new AppleCrashPanicCollectionResult();

        try
        {
            if (!_toolRunner.HasTool("idevicecrashreport"))
            {
                result.Status = "Kisitli / Okunamadi";
                result.ErrorMessage = "idevicecrashreport araci bulunamadi.";
                result.Warnings.Add(result.ErrorMessage);
                return result;
            }

            // A blank id, or "Unknown" in any case, means no device.
            if (string.IsNullOrWhiteSpace(deviceInfo.UniqueDeviceId) || string.Equals(deviceInfo.UniqueDeviceId, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                result.Status = "Kisitli / Okunamadi";
                result.ErrorMessage = "Apple cihaz bulunamadi.";
                result.Warnings.Add(result.ErrorMessage);
                return result;
            }

            if (!deviceInfo.IsTrusted)
            {
                result.Status = "Kisitli / Okunamadi";
                result.ErrorMessage = "Cihazda bu bilgisayara guven izni verilmelidir.";
                result.Warnings.Add(result.ErrorMessage);
                return result;
            }

            // The folder is created before the run and named by local time to the second, so two
            // calls within the same second share one folder.
            var targetDirectory = BuildTargetDirectory();
            Directory.CreateDirectory(targetDirectory);
            result.CrashReportDirectory = targetDirectory;

            // Quote keeps arguments containing spaces, such as a desktop path, as single
            // arguments.
            var runResult = _toolRunner.Run("idevicecrashreport", $"-u {Quote(deviceInfo.UniqueDeviceId)} -k {Quote(targetDirectory)}", cancellationToken, 30000);
            result.RawSummary = BuildRawSummary(runResult);

            PopulateCollectedFiles(result, targetDirectory);

            // Any collected file gives "Hazir" even if the tool reported failure. The default
            // summary text is used only on success with empty output.
            if (result.CollectedFiles.Count > 0)
            {
                result.Status = "Hazir";
                if (runResult.Success)
                {
                    result.RawSummary = string.IsNullOrWhiteSpace(result.RawSummary) ? "Crash/panic loglari toplandi." : result.RawSummary;
                }
            }
            else if (!runResult.Success)
            {
                // No files and a failed run: the tool's error text becomes the message, or a
                // default if it is blank.
                result.Status = "Kisitli / Okunamadi";
                result.ErrorMessage = FirstNonEmpty(runResult.Error, "Crash/panic loglari toplanamadi.");
                result.Warnings.Add(result.ErrorMessage);
            }
            else
            {
                // No files but a successful run is still restricted, with a warning and no error
                // message.
                result.Status = "Kisitli / Okunamadi";
                result.Warnings.Add("Crash/panic logu bulunamadi veya bu cihazda aktarim kisitli.");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation reaches the caller instead of becoming a restricted result.
            throw;
        }
        catch
        {
            result.Status = "Kisitli / Okunamadi";
            result.ErrorMessage = "Crash/panic loglari toplanamadi.";
            // Avoids adding the same text twice if an earlier step already added it as a warning.
            if (!result.Warnings.Contains(result.ErrorMessage, StringComparer.OrdinalIgnoreCase))
            {
                result.Warnings.Add(result.ErrorMessage);
            }
        }

        return result;
    }

    private static string BuildTargetDirectory()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return Path.Combine(desktop, "EVVARA Backup", "AppleHardwareReports", "CrashPanic", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
    }

    private static string BuildRawSummary(AppleCliToolRunner.CliCommandResult runResult)
    {
        // Prefers the tool's output over its error text, and tolerates null for either.
        return FirstNonEmpty(runResult.Output?.Trim(), runResult.Error?.Trim(), string.Empty);
    }

    private static void PopulateCollectedFiles(AppleCrashPanicCollectionResult result, string targetDirectory)
    {
        if (!Directory.Exists(targetDirectory))
        {
            return;
        }

        // Searches recursively and orders newest first, which the "Latest" picks below depend on.
        var files = Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();

        result.CollectedFiles = files;
        // Every file not classed as panic counts as a crash log.
        result.PanicLogCount = files.Count(IsPanicFile);
        result.CrashLogCount = files.Count - result.PanicLogCount;
        result.LatestPanicFile = files.FirstOrDefault(IsPanicFile) ?? string.Empty;
        result.LatestCrashFiles = files.Where(file => !IsPanicFile(file)).Take(5).ToList();
    }

    /// <summary>
    /// Case-insensitive, so both "panic-full-x.ips" and "y.panic" count as panic files.
    /// </summary>
    private static bool IsPanicFile(string filePath)
    {
        var name = Path.GetFileName(filePath) ?? string.Empty;
        return name.Contains("panic", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(Path.GetExtension(name), ".panic", StringComparison.OrdinalIgnoreCase);
    }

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

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any embedded double quote.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
