using System.Diagnostics;
using System.Text;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

/// <summary>
/// Runs one plan step as a fastboot command on the selected device and reports each output line
/// as it arrives. A step that runs past its time limit is killed and reported as a timeout.
/// </summary>
public class XiaomiFastbootCommandExecutor
{
    private static readonly TimeSpan StepTimeout = TimeSpan.FromMinutes(10);

    public event EventHandler<string>? OutputReceived;

    public async Task<XiaomiFastbootCommandResult> ExecuteAsync(XiaomiFastbootPlanItem item, XiaomiFastbootExecutionRequest request, CancellationToken cancellationToken)
    {
        var arguments = BuildArguments(item, request.FirmwareFolder);
        var result = new XiaomiFastbootCommandResult
        {
            Order = item.Order,
            Action = item.Action,
            Partition = item.Partition,
            Image = item.Image,
            RawCommand = item.RawCommand,
            Selected = item.Selected,
            WillRun = item.WillRun
        };

        var start = new ProcessStartInfo(request.FastbootPath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        if (!string.IsNullOrWhiteSpace(request.DeviceInfo.Serial))
        {
            start.ArgumentList.Add("-s");
            start.ArgumentList.Add(request.DeviceInfo.Serial);
        }

        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => Collect(stdout, e.Data);
        process.ErrorDataReceived += (_, e) => Collect(stderr, e.Data);
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            result.ExitCode = -1;
            result.Status = "FAILED";
            result.FailureCode = nameof(XiaomiFastbootFailureCode.XIAOMI_FASTBOOT_DEVICE_NOT_FOUND);
            result.Message = "fastboot calistirilamadi: " + ex.Message;
            return result;
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(StepTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
            process.WaitForExit();
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            cancellationToken.ThrowIfCancellationRequested();
            result.ExitCode = -1;
            result.Status = "TIMEOUT";
            result.FailureCode = nameof(XiaomiFastbootFailureCode.XIAOMI_COMMAND_TIMEOUT);
            result.Message = $"{item.Action} {item.Partition} {StepTimeout.TotalMinutes:0} dakikada tamamlanmadi.";
            result.StdOut = stdout.ToString();
            result.StdErr = stderr.ToString();
            return result;
        }

        result.ExitCode = process.ExitCode;
        result.StdOut = stdout.ToString();
        result.StdErr = stderr.ToString();
        // fastboot can print FAILED with exit code 0 on some builds, so the text counts too.
        result.Success = result.ExitCode == 0 && !(result.StdErr + result.StdOut).Contains("FAILED", StringComparison.OrdinalIgnoreCase);
        result.Status = result.Success ? "OK" : "FAILED";
        result.Message = result.Success ? $"{item.Action} {item.Partition} tamamlandi." : $"{item.Action} {item.Partition} basarisiz (cikis kodu {result.ExitCode}).";
        return result;
    }

    /// <summary>
    /// flash PART IMAGE, erase PART, set_active SLOT, and a bare action such as reboot-fastboot. The
    /// image is found as the analyzer found it, from the script's path within the firmware folder.
    /// </summary>
    private static List<string> BuildArguments(XiaomiFastbootPlanItem item, string firmwareFolder)
    {
        var arguments = new List<string> { item.Action };
        if (!string.IsNullOrWhiteSpace(item.Partition) && item.Partition != "-")
            arguments.Add(item.Partition);
        if (item.Action.Equals("flash", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Image) && item.Image != "-")
            arguments.Add(XiaomiFastbootAnalyzerService.ResolveRomFilePath(firmwareFolder, item.Image) is { Length: > 0 } path ? path : item.Image);
        return arguments;
    }

    private void Collect(StringBuilder buffer, string? line)
    {
        if (line is null)
            return;
        lock (buffer)
            buffer.AppendLine(line);
        if (!string.IsNullOrWhiteSpace(line))
            OutputReceived?.Invoke(this, line);
    }
}
