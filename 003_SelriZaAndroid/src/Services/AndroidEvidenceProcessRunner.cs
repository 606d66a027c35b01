using System.Diagnostics;
using System.Text;
using SelriZa.Android.Models;
using SelriZa.Device.Services;

namespace SelriZa.Android.Services;

/// <summary>
/// Runs one read-only adb command and turns its exit code and output into an AndroidAdbRead.
/// Output past 128 KiB is cut and the read is marked truncated, as the bugreport importer does.
/// </summary>
public sealed class AndroidEvidenceProcessRunner : IAndroidEvidenceRunner
{
    public const int MaxOutputChars = 128 * 1024;

    public async Task<AndroidAdbRead> RunAsync(string serial, string id, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(AdbPathResolver.Resolve())
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        if (!string.IsNullOrWhiteSpace(serial)) { start.ArgumentList.Add("-s"); start.ArgumentList.Add(serial); }
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = new Process { StartInfo = start };
        try { process.Start(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return new AndroidAdbRead(id, AndroidReadStatus.Failed, "", "adb başlatılamadı: " + ex.Message);
        }

        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            cancellationToken.ThrowIfCancellationRequested();
            return new AndroidAdbRead(id, AndroidReadStatus.Timeout, "", $"{timeout.TotalSeconds:0} sn içinde yanıt gelmedi.");
        }

        var text = await output;
        var truncated = text.Length > MaxOutputChars;
        return Classify(id, process.ExitCode, truncated ? text[..MaxOutputChars] : text, await error, truncated);
    }

    /// <summary>
    /// Denied when the text says permission or authorization was refused, Unavailable when the
    /// command or service is missing, Failed on any other non-zero exit, Unavailable when it printed
    /// nothing, and Read otherwise.
    /// </summary>
    public static AndroidAdbRead Classify(string id, int exitCode, string output, string error, bool truncated)
    {
        var all = output + "\n" + error;
        bool Has(params string[] words) => words.Any(w => all.Contains(w, StringComparison.OrdinalIgnoreCase));
        var status = Has("permission denied", "unauthorized", "not allowed", "requires permission", "securityexception")
            ? AndroidReadStatus.Denied
            : Has("can't find service", "inaccessible or not found") ? AndroidReadStatus.Unavailable
            : exitCode != 0 ? AndroidReadStatus.Failed
            : string.IsNullOrWhiteSpace(output) ? AndroidReadStatus.Unavailable
            : AndroidReadStatus.Read;
        return new AndroidAdbRead(id, status, output, error.Trim(), truncated);
    }
}
