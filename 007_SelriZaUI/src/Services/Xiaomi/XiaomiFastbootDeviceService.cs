/*
 * Detects a single device in fastboot mode by running a bundled fastboot executable as a child
 * process, and collects its identity and bootloader lock state into a XiaomiFastbootDeviceInfo.
 * ScanAsync drives the sequence: locate the executable, read its version, list devices, and stop
 * early with a message when none or more than one is attached; otherwise it queries several getvar
 * keys and oem device-info. Every command goes through RunFastbootAsync, which turns launch
 * failures into exit code -1 instead of throwing. Getvar reads also append to the shared
 * RawGetvarSummary and add warnings for unreadable values. The lock state is decided last, from
 * both the getvar value and the device-info text.
 */
using System.Diagnostics;
using System.IO;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootDeviceService
{
    public async Task<XiaomiFastbootDeviceInfo> ScanAsync(CancellationToken cancellationToken)
    {
        var result = new XiaomiFastbootDeviceInfo
        {
            FastbootPath = ResolveFastbootPath()
        };
        // ResolveFastbootPath returns an empty string when nothing is found, so File.Exists fails
        // and the scan stops here with a message.
        result.FastbootAvailable = File.Exists(result.FastbootPath)
                                   || result.FastbootPath.Equals("fastboot", StringComparison.OrdinalIgnoreCase);
        if (!result.FastbootAvailable)
        {
            result.Message = "Fastboot bulunamadi. Tools\\Fastboot\\fastboot.exe paketini kontrol edin.";
            return result;
        }

        // Version output is informational only: its exit code is not checked, so a failure here
        // does not stop the scan.
        var version = await RunFastbootAsync(result.FastbootPath, "--version", cancellationToken);
        result.FastbootVersion = NormalizeVersion(version.Combined);

        var devices = await RunFastbootAsync(result.FastbootPath, "devices", cancellationToken);
        // -1 is the value RunFastbootAsync produces when the process could not be started, so the
        // executable is treated as unavailable.
        if (devices.ExitCode == -1)
        {
            result.FastbootAvailable = false;
            result.Message = "fastboot calistirilamadi: " + devices.StdErr;
            return result;
        }

        // Only lines mentioning fastboot count as devices, which drops blank and other status
        // lines; a row looks like "abc123\tfastboot".
        var fastbootRows = devices.StdOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Contains("fastboot", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (fastbootRows.Count == 0)
        {
            result.Message = "Fastboot cihaz bulunamadi. Cihazi fastboot moduna alin ve USB baglantisini kontrol edin.";
            result.RawGetvarSummary = devices.Combined;
            return result;
        }

        // Several attached devices would make every later getvar ambiguous, so the scan refuses to
        // pick one.
        if (fastbootRows.Count > 1)
        {
            result.MultipleDevicesFound = true;
            result.Message = "Birden fazla fastboot cihaz bagli. Lutfen tek cihaz birakin.";
            result.RawGetvarSummary = devices.Combined;
            return result;
        }

        var row = fastbootRows[0];
        result.DeviceFound = true;
        // A null separator array splits on whitespace, so for "abc123\tfastboot" the serial is
        // "abc123".
        result.Serial = row.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // Each read appends to RawGetvarSummary and may add a warning; an unreadable key yields an
        // empty string instead of failing the scan.
        result.Product = await ReadGetVarAsync(result, "product", cancellationToken);
        result.UnlockedState = await ReadGetVarAsync(result, "unlocked", cancellationToken);
        result.CurrentSlot = await ReadGetVarAsync(result, "current-slot", cancellationToken);
        result.SlotCount = await ReadGetVarAsync(result, "slot-count", cancellationToken);
        result.Anti = await ReadGetVarAsync(result, "anti", cancellationToken);

        var oemInfo = await RunFastbootAsync(result.FastbootPath, "oem device-info", cancellationToken);
        result.RawDeviceInfo = oemInfo.Combined;
        // A failing oem device-info only produces a warning; its output is still stored and used
        // by ResolveUnlocked below.
        if (oemInfo.ExitCode != 0)
        {
            result.Warnings.Add("fastboot oem device-info warning: " + FirstLine(oemInfo.Combined));
        }

        result.IsUnlocked = ResolveUnlocked(result.UnlockedState, result.RawDeviceInfo);
        // Maps the three-valued result: true becomes Unlocked, false becomes Locked, and null (no
        // recognizable answer) becomes Unknown.
        result.BootloaderState = result.IsUnlocked == true ? "Unlocked" : result.IsUnlocked == false ? "Locked" : "Unknown";
        result.Message = "Fastboot cihazi bulundu.";
        return result;
    }

    private async Task<string> ReadGetVarAsync(XiaomiFastbootDeviceInfo info, string key, CancellationToken cancellationToken)
    {
        var command = "getvar " + key;
        var result = await RunFastbootAsync(info.FastbootPath, command, cancellationToken);
        AppendRawSummary(info, command, result);
        var value = ParseGetVar(result, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            info.Warnings.Add("fastboot " + command + " okunamadi: " + FirstLine(result.Combined));
        }

        return value;
    }

    /// <summary>
    /// Unlocked markers are checked before locked ones over the lower-cased getvar value plus
    /// device-info text, so text containing both yields true. An exact getvar value of "yes"/"true"
    /// or "no"/"false" also decides, and null is returned when nothing matches.
    /// </summary>
    private static bool? ResolveUnlocked(string unlockedState, string rawDeviceInfo)
    {
        var text = (unlockedState + "\n" + rawDeviceInfo).ToLowerInvariant();
        if (text.Contains("unlocked: yes") || text.Contains("unlocked: true") || text.Contains("device unlocked: true")
            || unlockedState.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || unlockedState.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (text.Contains("unlocked: no") || text.Contains("unlocked: false") || text.Contains("device unlocked: false")
            || unlockedState.Equals("no", StringComparison.OrdinalIgnoreCase)
            || unlockedState.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    private static string ParseGetVar(CommandResult result, string key)
    {
        // Both streams are searched, so the value is found on whichever stream the tool writes it
        // to; the first line containing "key:" wins.
        foreach (var rawLine in result.Combined.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var marker = key + ":";
            var index = rawLine.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                // Takes everything after the marker: for key "unlocked" and the line "unlocked:
                // yes", the index is 0, slicing starts at 9, and Trim gives "yes".
                return rawLine[(index + key.Length + 1)..].Trim();
            }
        }

        return string.Empty;
    }

    private static async Task<CommandResult> RunFastbootAsync(string fastbootPath, string arguments, CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fastbootPath,
                Arguments = arguments,
                WorkingDirectory = ResolveWorkingDirectory(fastbootPath),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            process.Start();
            // Both pipes start draining before the wait, so a child that fills one pipe cannot
            // stall while the other is unread.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            // Cancellation stops the child and is rethrown, so it reaches the caller.
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                throw;
            }
            // ExitCode is read only after WaitForExitAsync has completed.
            var exitCode = process.ExitCode;
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            return new CommandResult(exitCode, stdout, stderr);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return new CommandResult(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Search order is the base folder, the current folder, then every parent of the base folder,
    /// with and without "SelriZa.UI". The first file found wins, and an empty string is returned
    /// if none exists.
    /// </summary>
    public static string ResolveFastbootPath()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Tools", "Fastboot", "fastboot.exe"),
            Path.Combine(Environment.CurrentDirectory, "Tools", "Fastboot", "fastboot.exe")
        };

        // Walks from the base folder up to the root, where Parent is null and the loop ends.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null)
        {
            candidates.Add(Path.Combine(directory.FullName, "Tools", "Fastboot", "fastboot.exe"));
            candidates.Add(Path.Combine(directory.FullName, "SelriZa.UI", "Tools", "Fastboot", "fastboot.exe"));
            directory = directory.Parent;
        }

        // Distinct drops repeats, for example when the current folder equals the base folder, so
        // no path is tested twice.
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A path that is not an existing file, such as a bare command name, falls back to the base
    /// folder.
    /// </summary>
    private static string ResolveWorkingDirectory(string fastbootPath)
    {
        return File.Exists(fastbootPath)
            ? Path.GetDirectoryName(fastbootPath) ?? AppContext.BaseDirectory
            : AppContext.BaseDirectory;
    }

    private static void AppendRawSummary(XiaomiFastbootDeviceInfo info, string command, CommandResult result)
    {
        // Each getvar adds a header with its command and exit code, followed by its trimmed
        // output, so the summary accumulates in call order.
        info.RawGetvarSummary += $"fastboot {command} (exit {result.ExitCode})\n{result.Combined.Trim()}\n";
    }

    private static string NormalizeVersion(string value)
    {
        // Joins the non-empty trimmed lines with " | ". An empty stderr after Combined's newline
        // drops out, so "v1\nInstalled as X\n" becomes "v1 | Installed as X".
        return string.Join(" | ", value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
    }

    private static string FirstLine(string value)
    {
        // Returns the first non-empty line, trimmed, or an empty string when there is none.
        return value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? string.Empty;
    }

    private sealed record CommandResult(int ExitCode, string StdOut, string StdErr)
    {
        /// <summary>
        /// Joins stdout and stderr with a newline so that parsers can scan both streams at once.
        /// </summary>
        public string Combined => StdOut + "\n" + StdErr;
    }
}
