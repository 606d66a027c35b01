/*
 * Runs the adb.exe that sits next to the application binaries as a hidden child process and turns
 * what it prints into result objects. RunAdb and RunAdbDetailed block until adb exits. The Wi-Fi
 * operations (tcpip, pair, connect, disconnect) go through a private async runner that has a
 * timeout and can feed standard input. Each of those operations first checks that adb is present,
 * then validates its input and returns a failure result without starting a process if the input is
 * bad. Success needs both exit code 0 and an expected phrase somewhere in the combined stdout and
 * stderr; on failure, that combined text is appended to the message.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using SelriZa.Core.Models;

namespace SelriZa.Security.Services;

public class AdbManagerService
{
    /// <summary>
    /// Set once in the constructor; nothing checks that the file exists until EnsureAdbInstalled is
    /// called.
    /// </summary>
    private readonly string adbPath;

    public AdbManagerService()
    {
        // Resolved against the application base directory rather than the working directory, so
        // adb.exe has to be deployed alongside the binaries.
        adbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
    }

    /// <summary>
    /// Throws instead of returning a flag, so in the async Wi-Fi methods a missing adb becomes an
    /// exception, not a failed result. The synchronous RunAdb and RunAdbDetailed do not call this
    /// check.
    /// </summary>
    public void EnsureAdbInstalled()
    {
        if (!File.Exists(adbPath))
        {
            throw new Exception("adb.exe bulunamadı.");
        }
    }

    /// <summary>
    /// Drops the exit code and stderr, so a caller here cannot tell a failed command from one that
    /// printed nothing.
    /// </summary>
    public string RunAdb(string arguments)
    {
        return RunAdbDetailed(arguments).Output;
    }

    public AdbCommandResult RunAdbDetailed(string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = adbPath,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Process.Start may return null; the null-conditional chain below then gives empty output
        // and error and an ExitCode of -1.
        using var process = Process.Start(psi);

        // stderr is drained in the background so neither pipe can fill and block the child.
        var errorTask = process?.StandardError.ReadToEndAsync();
        // Reads stdout on this thread while the stderr task runs, so both streams are fully read
        // before WaitForExit.
        string output = process?.StandardOutput.ReadToEnd() ?? string.Empty;
        string error = errorTask?.GetAwaiter().GetResult() ?? string.Empty;

        // Waits with no time limit; only the async runner enforces a timeout.
        process?.WaitForExit();

        return new AdbCommandResult
        {
            ExitCode = process?.ExitCode ?? -1,
            Output = output,
            Error = error
        };
    }

    /// <summary>
    /// Runs "adb -s &lt;serial&gt; tcpip &lt;port&gt;". For port 5555 the reply must contain "tcp
    /// mode port: 5555"; a reply naming any other port counts as failure even with exit code 0.
    /// </summary>
    public async Task<AdbWifiOperationResult> EnableTcpIpAsync(string deviceSerial, int port = 5555, int timeoutMs = 15000)
    {
        EnsureAdbInstalled();

        if (string.IsNullOrWhiteSpace(deviceSerial))
        {
            return CreateFailure("USB cihaz seri bilgisi bulunamadi.");
        }

        // The serial is trimmed and quoted so that one containing spaces or quotes stays a single
        // argument; the port is passed as given, with no range check here.
        var result = await RunAdbDetailedAsync($"-s {QuoteArgument(deviceSerial.Trim())} tcpip {port}", timeoutMs);
        string combinedOutput = BuildCombinedOutput(result);
        bool success = result.ExitCode == 0 &&
                       combinedOutput.IndexOf($"tcp mode port: {port}", StringComparison.OrdinalIgnoreCase) >= 0;

        return new AdbWifiOperationResult
        {
            Success = success,
            Message = success ? $"USB cihaz tcpip {port} moduna alindi." : BuildFailureMessage("USB cihaz icin tcpip modu ayarlanamadi.", result),
            Output = result.Output,
            Error = result.Error
        };
    }

    public async Task<AdbWifiOperationResult> ConnectWifiAsync(string ipAddress, int port = 5555, int timeoutMs = 15000)
    {
        EnsureAdbInstalled();

        // Accepts "host" or "host:port"; a port written inside ipAddress overrides the port
        // parameter.
        if (!TryNormalizeEndpoint(ipAddress, port, out var endpoint, out var validationMessage))
        {
            return CreateFailure(validationMessage);
        }

        var result = await RunAdbDetailedAsync($"connect {endpoint}", timeoutMs);
        string combinedOutput = BuildCombinedOutput(result);
        // A zero exit code without one of the phrases still counts as failure, and the phrases may
        // appear in either stdout or stderr.
        bool success = result.ExitCode == 0 &&
                       (combinedOutput.IndexOf("connected to", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        combinedOutput.IndexOf("already connected to", StringComparison.OrdinalIgnoreCase) >= 0);

        return new AdbWifiOperationResult
        {
            Success = success,
            Endpoint = endpoint,
            Message = success ? "Wi-Fi ADB baglantisi basarili." : BuildFailureMessage("Wi-Fi ADB baglantisi basarisiz.", result),
            Output = result.Output,
            Error = result.Error
        };
    }

    /// <summary>
    /// Checks run in this order: missing code, then a pair port that must parse to 1–65535, then
    /// the address. The pair port arrives as text and is separate from the port later used to
    /// connect.
    /// </summary>
    public async Task<AdbWifiOperationResult> PairWifiAsync(string ipAddress, string pairPort, string pairCode, int timeoutMs = 15000)
    {
        EnsureAdbInstalled();

        if (string.IsNullOrWhiteSpace(pairCode))
        {
            return CreateFailure("Eslestirme kodu girilmedi.");
        }

        if (!int.TryParse((pairPort ?? string.Empty).Trim(), out var parsedPairPort) || parsedPairPort <= 0 || parsedPairPort > 65535)
        {
            return CreateFailure("Pair port gecersiz.");
        }

        // If ipAddress already contains ":port", that port wins over parsedPairPort.
        if (!TryNormalizeEndpoint(ipAddress, parsedPairPort, out var endpoint, out var validationMessage))
        {
            return CreateFailure(validationMessage);
        }

        // The pairing code reaches adb through standard input rather than the command line.
        var result = await RunAdbDetailedAsync($"pair {endpoint}", timeoutMs, standardInput: pairCode.Trim());
        string combinedOutput = BuildCombinedOutput(result);
        bool success = result.ExitCode == 0 &&
                       (combinedOutput.IndexOf("successfully paired", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        combinedOutput.IndexOf("already paired", StringComparison.OrdinalIgnoreCase) >= 0);

        return new AdbWifiOperationResult
        {
            Success = success,
            Endpoint = endpoint,
            Message = success ? "Wi-Fi ADB eslestirmesi basarili." : BuildFailureMessage("Wi-Fi ADB eslestirmesi basarisiz.", result),
            Output = result.Output,
            Error = result.Error
        };
    }

    /// <summary>
    /// For Wi-Fi devices the serial is the "host:port" endpoint. It is only trimmed and quoted
    /// here, not validated as an IP address.
    /// </summary>
    public async Task<AdbWifiOperationResult> DisconnectWifiAsync(string adbSerial, int timeoutMs = 10000)
    {
        EnsureAdbInstalled();

        string endpoint = (adbSerial ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return CreateFailure("Wi-Fi ADB seri bilgisi bulunamadi.");
        }

        var result = await RunAdbDetailedAsync($"disconnect {QuoteArgument(endpoint)}", timeoutMs);
        string combinedOutput = BuildCombinedOutput(result);
        bool success = result.ExitCode == 0 &&
                       combinedOutput.IndexOf("disconnected", StringComparison.OrdinalIgnoreCase) >= 0;

        return new AdbWifiOperationResult
        {
            Success = success,
            Endpoint = endpoint,
            Message = success ? "Wi-Fi ADB baglantisi sonlandirildi." : BuildFailureMessage("Wi-Fi ADB baglantisi sonlandirilamadi.", result),
            Output = result.Output,
            Error = result.Error
        };
    }

    public bool ValidateIp(string ipAddress)
    {
        return TryNormalizeEndpoint(ipAddress, 5555, out _, out _);
    }

    /// <summary>
    /// Starts adb, optionally writes one line to stdin and closes it, then races process exit
    /// against a Task.Delay. On timeout it kills the process tree and returns ExitCode -1, whatever
    /// stdout was produced, and a timeout message in place of stderr.
    /// </summary>
    private async Task<AdbCommandResult> RunAdbDetailedAsync(string arguments, int timeoutMs, string? standardInput = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = adbPath,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = !string.IsNullOrWhiteSpace(standardInput),
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = psi };

        process.Start();

        if (!string.IsNullOrWhiteSpace(standardInput))
        {
            await process.StandardInput.WriteLineAsync(standardInput);
            // Closing stdin signals end of input so adb stops waiting for more.
            process.StandardInput.Close();
        }

        // Both reads start before the wait so that full pipe buffers cannot stall the child while
        // this method waits for it to exit.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        var waitForExitTask = process.WaitForExitAsync();
        var timeoutTask = Task.Delay(timeoutMs);

        var finishedTask = await Task.WhenAny(waitForExitTask, timeoutTask);
        if (finishedTask == timeoutTask)
        {
            // Kill can race with a natural exit; any exception is swallowed so the timeout result
            // is still returned.
            try
            {
                if (!process.HasExited)
                {
                    // Killing the tree closes the pipes, which lets outputTask finish for the
                    // await below.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            return new AdbCommandResult
            {
                ExitCode = -1,
                Output = await outputTask,
                Error = $"ADB komutu zaman asimina ugradi ({timeoutMs} ms)."
            };
        }

        // This task has already finished; awaiting it surfaces any exception before ExitCode is
        // read.
        await waitForExitTask;

        return new AdbCommandResult
        {
            ExitCode = process.ExitCode,
            Output = await outputTask,
            Error = await errorTask
        };
    }

    /// <summary>
    /// Wraps the value in double quotes using the Windows argument-parsing convention. Backslashes
    /// are held back until the next character is known. Trace: a"b\ becomes "a\"b\\", because the
    /// quote gets one escaping backslash and the trailing backslash is doubled.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // n backslashes before a quote become 2n+1, so both the backslashes and the quote
            // survive; before any other character they stay as n literal backslashes.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(c);
            backslashes = 0;
        }

        // Trailing backslashes are doubled so they cannot escape the closing quote.
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    private static bool TryNormalizeEndpoint(string ipAddress, int defaultPort, out string endpoint, out string message)
    {
        endpoint = string.Empty;
        message = string.Empty;

        string trimmed = (ipAddress ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            message = "IP adresi girilmedi.";
            return false;
        }

        string host = trimmed;
        int port = defaultPort;
        int separatorIndex = trimmed.LastIndexOf(':');

        if (separatorIndex > 0)
        {
            host = trimmed[..separatorIndex].Trim();
            if (!int.TryParse(trimmed[(separatorIndex + 1)..].Trim(), out port) || port <= 0 || port > 65535)
            {
                message = "Port bilgisi gecersiz.";
                return false;
            }
        }

        if (!IPAddress.TryParse(host, out _))
        {
            message = "IP adresi gecersiz.";
            return false;
        }

        endpoint = $"{host}:{port}";
        return true;
    }

    private static string BuildFailureMessage(string prefix, AdbCommandResult result)
    {
        // Combined output is appended after the prefix; blank output leaves only the prefix.
        string detail = BuildCombinedOutput(result).Trim();
        return string.IsNullOrWhiteSpace(detail)
            ? prefix
            : $"{prefix} {detail}";
    }

    /// <summary>
    /// Joins the non-blank stdout and stderr with a newline. The result is used both for phrase
    /// matching and in failure messages.
    /// </summary>
    private static string BuildCombinedOutput(AdbCommandResult result)
    {
        return string.Join(Environment.NewLine, new[] { result.Output, result.Error }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Endpoint, Output and Error keep the model's defaults.
    /// </summary>
    private static AdbWifiOperationResult CreateFailure(string message)
    {
        return new AdbWifiOperationResult
        {
            Success = false,
            Message = message
        };
    }
}
