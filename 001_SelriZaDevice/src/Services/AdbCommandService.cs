/*
 * Runs the adb executable as a child process and returns its text output. The public methods use
 * this to list ready device IDs, run a shell command on one device, or pass raw adb arguments.
 * Every call goes through RunAdbCommand, which finds adb with ResolveAdbPath, reads stdout and
 * stderr asynchronously, and stops after a fixed timeout. If adb fails to start or times out, the
 * method returns a message string instead of throwing, so callers receive it as ordinary output.
 */
using SelriZa.Device.Interfaces;
using System.Diagnostics;
using System.Text;
using System.IO;

namespace SelriZa.Device.Services;

public class AdbCommandService : IAdbCommandService
{
    /// <summary>
    /// Time limit for one adb run, in milliseconds; when it is exceeded, the whole process tree is
    /// killed and a timeout message is returned.
    /// </summary>
    private const int DefaultTimeoutMs = 15000;

    public List<string> GetConnectedDeviceIds()
    {
        var devices = RunAdbCommand("devices")
            .Split('\n')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        var result = new List<string>();

        foreach (var line in devices)
        {
            if (line.StartsWith("List of devices attached"))
                continue;

            // Keeps only lines whose state is exactly device, so offline or unauthorized entries
            // are dropped; for example "emulator-5554\tdevice" yields emulator-5554.
            if (!line.EndsWith("\tdevice"))
                continue;

            var parts = line.Split('\t');
            if (parts.Length == 0)
                continue;

            result.Add(parts[0].Trim());
        }

        return result;
    }

    public string ExecuteShellCommand(string deviceId, string command)
    {
        // The device ID and command are placed into the argument string unquoted, so the command
        // text reaches adb shell as written.
        return RunAdbCommand($"-s {deviceId} shell {command}");
    }

    public string ExecuteAdbCommand(string command)
    {
        return RunAdbCommand(command);
    }

    private string RunAdbCommand(string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ResolveAdbPath(),
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = psi };
        var output = new StringBuilder();
        var error = new StringBuilder();

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                output.AppendLine(e.Data);
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
                error.AppendLine(e.Data);
        };

        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
        {
            return ex.Message;
        }

        // Reading both streams asynchronously means a full stderr pipe cannot stall adb while
        // stdout is being consumed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!process.WaitForExit(DefaultTimeoutMs))
        {
            try
            {
                process.Kill(true);
            }
            catch
            {
            }

            return $"ADB komutu zaman asimina ugradi ({DefaultTimeoutMs} ms): {arguments}";
        }

        // The parameterless wait lets the asynchronous output and error handlers finish before the
        // builders are read.
        process.WaitForExit();

        var result = output.ToString();
        var errorText = error.ToString();

        if (!string.IsNullOrWhiteSpace(errorText))
            result += Environment.NewLine + errorText;

        return result;
    }

    internal static string ResolveAdbPath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidatePaths = new[]
        {
            Path.Combine(baseDir, "adb.exe"),
            Path.Combine(baseDir, "Tools", "Fastboot", "adb.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "adb.exe"),
            Path.Combine(Directory.GetCurrentDirectory(), "Tools", "Fastboot", "adb.exe")
        };

        // Falls back to plain adb, resolved through the system search path, when none of the four
        // candidate files exists.
        return candidatePaths.FirstOrDefault(File.Exists) ?? "adb";
    }
}
