/*
 * Runs the adb executable named by AdbPathResolver as a child process and returns what it printed.
 * ExecuteAdbCommand is the only caller of RunProcess. ExecuteShellCommand adds "-s <device> shell"
 * in front of a command, and GetConnectedDeviceIds parses the "devices" listing. Blank arguments
 * throw ArgumentException before any process starts. A failure inside RunProcess does not throw;
 * it comes back as text starting with "HATA: ", so callers get a string either way.
 */
using System.Diagnostics;
using System.Text;
using SelriZa.Device.Interfaces;

namespace SelriZa.Device.Services;

/// <summary>
/// ADB process komutlarını çalıştırır ve çıktıları okur.
/// </summary>
public class AdbCommandService : IAdbCommandService
{
    public List<string> GetConnectedDeviceIds()
    {
        var output = ExecuteAdbCommand("devices");
        var devices = new List<string>();

        using var reader = new StringReader(output);
        string? line;

        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase))
                continue;

            var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);

            // A line counts only when its second tab-separated field is exactly "device". Lines
            // such as "R58N1\tunauthorized" or "R58N1\toffline" are skipped, and so is a "HATA: "
            // error text that has no tab.
            if (parts.Length >= 2 &&
                parts[1].Trim().Equals("device", StringComparison.OrdinalIgnoreCase))
            {
                devices.Add(parts[0].Trim());
            }
        }

        return devices;
    }

    public string ExecuteShellCommand(string deviceId, string command)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Cihaz seçili değil.", nameof(deviceId));

        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("Shell komutu boş olamaz.", nameof(command));

        // The device ID is escaped, but the command is only trimmed and then appended, so its
        // words reach adb as further arguments. For example, ID "emulator-5554" with "getprop
        // ro.serialno" gives "-s emulator-5554 shell getprop ro.serialno".
        var adbCommand =
            "-s " +
            EscapeCliArgument(deviceId) +
            " shell " +
            command.Trim();

        return ExecuteAdbCommand(adbCommand);
    }

    public string ExecuteAdbCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
            throw new ArgumentException("ADB komutu boş olamaz.", nameof(command));

        return RunProcess(
            AdbPathResolver.Resolve(),
            command.Trim());
    }

    private static string EscapeCliArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "\"\"";

        // A value with a space or tab is wrapped in double quotes, and any quotes inside it are
        // backslash-escaped. Other values only get their quotes escaped.
        if (value.Contains(' ') || value.Contains('\t'))
            return "\"" + value.Replace("\"", "\\\"") + "\"";

        return value.Replace("\"", "\\\"");
    }

    private static string RunProcess(string fileName, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = new Process
            {
                StartInfo = psi
            };

            process.Start();

            // Both streams are read asynchronously before the wait. Otherwise a full stdout or
            // stderr pipe could stall the child while this thread waits for it to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            // 1,800,000 ms is 30 minutes. When that passes, the whole process tree is killed and
            // an error text is returned instead of any partial output.
            if (!process.WaitForExit(1800000))
            {
                try { process.Kill(true); } catch { }

                return "HATA: ADB komutu 30 dakika içinde buffer bazlı cevap üretmedi.";
            }

            var output = outputTask.Result;
            var error = errorTask.Result;

            // Any non-blank stderr text is appended after stdout on a new line, so warnings and
            // errors reach the caller in the same string.
            if (!string.IsNullOrWhiteSpace(error))
            {
                output += Environment.NewLine + error;
            }

            return output;
        }
        catch (Exception ex)
        {
            return "HATA: " + ex.Message;
        }
    }
}
