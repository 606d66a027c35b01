using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Finds and runs the iPhone command-line tools (libimobiledevice: idevice_id, ideviceinfo, ...)
/// from Tools/Apple beside the program or from PATH, and reads their key/value, plist and JSON
/// output into flat dictionaries.
/// </summary>
public class AppleCliToolRunner
{
    private const string AppleUsbVendorId = "VID_05AC";
    private static readonly string[] RequiredTools = ["idevice_id", "ideviceinfo", "idevicepair", "idevicediagnostics"];
    private static readonly string[] TrustMarkers = ["trust", "pairing", "not paired", "PasswordProtected", "InvalidHostID", "UserDeniedPairing", "PairingDialogResponsePending", "lockdownd"];
    private static readonly Regex PlistPairRegex = new(@"<key>(?<key>[^<]+)</key>\s*(?:<(?<type>string|integer|real|date|data)>(?<value>[^<]*)</\k<type>>|<(?<bool>true|false)\s*/>)", RegexOptions.Compiled);

    public sealed class CliCommandResult
    {
        public string ToolName { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public DateTime Started { get; set; } = DateTime.Now;
        public long DurationMs { get; set; }
        public int ExitCode { get; set; } = -1;
        public bool TimedOut { get; set; }
        public string Output { get; set; } = string.Empty;
        public string? Error { get; set; }
        public string RawStdErr { get; set; } = string.Empty;
        public string ExceptionMessage { get; set; } = string.Empty;
        public bool Success => ExitCode == 0 && !TimedOut && string.IsNullOrWhiteSpace(ExceptionMessage);

        public AppleRawCommandResult ToRawCommand() => new()
        {
            ToolName = ToolName,
            Command = Command,
            Started = Started,
            Status = Success ? "Okundu" : TimedOut ? "Zaman asimi" : "Hata",
            StdOut = Output,
            ExitCode = ExitCode,
            DurationMs = DurationMs
        };
    }

    public string GetToolsRoot() => Path.Combine(AppContext.BaseDirectory, "Tools", "Apple");

    /// <summary>Tools/Apple (any depth) first, then each PATH folder; NAME.exe before NAME.</summary>
    public bool TryGetToolPath(string toolName, out string toolPath)
    {
        var root = GetToolsRoot();
        toolPath = Directory.Exists(root)
            ? Directory.GetFiles(root, toolName + ".exe", SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty
            : string.Empty;
        if (toolPath.Length > 0)
            return true;

        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        foreach (var candidate in new[] { toolName + ".exe", toolName })
        {
            var path = Path.Combine(folder, candidate);
            if (File.Exists(path))
            {
                toolPath = path;
                return true;
            }
        }

        return false;
    }

    public bool HasTool(string toolName) => TryGetToolPath(toolName, out _);

    public AppleToolAvailabilityResult GetToolAvailability()
    {
        var result = new AppleToolAvailabilityResult { ToolsDirectory = GetToolsRoot() };
        foreach (var tool in RequiredTools)
            (HasTool(tool) ? result.AvailableTools : result.MissingTools).Add(tool);
        result.IsReady = result.MissingTools.Count == 0;
        result.Message = result.IsReady ? "Apple araclari hazir." : "Eksik Apple araclari: " + string.Join(", ", result.MissingTools);
        return result;
    }

    public Task<CliCommandResult> RunReadOnlyCommandAsync(string toolName, string arguments, CancellationToken cancellationToken, int timeoutMilliseconds = 10000)
    {
        if (!TryGetToolPath(toolName, out var path))
            return Task.FromResult(new CliCommandResult { ToolName = toolName, Command = $"{toolName} {arguments}", Error = $"{toolName} bulunamadi.", ExceptionMessage = $"{toolName} bulunamadi." });
        return RunCommandAsync(path, arguments, timeoutMilliseconds, cancellationToken, toolName, Path.GetDirectoryName(path) ?? string.Empty);
    }

    /// <summary>Runs a program of the operating system (found through PATH), such as sc.exe.</summary>
    public Task<CliCommandResult> RunSystemReadOnlyCommandAsync(string fileName, string arguments, CancellationToken cancellationToken, int timeoutMilliseconds = 10000)
    {
        return RunCommandAsync(fileName, arguments, timeoutMilliseconds, cancellationToken, Path.GetFileNameWithoutExtension(fileName), string.Empty);
    }

    public CliCommandResult Run(string toolName, string arguments, CancellationToken cancellationToken, int timeoutMilliseconds)
    {
        return RunReadOnlyCommandAsync(toolName, arguments, cancellationToken, timeoutMilliseconds).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Never throws for a tool failure: a missing program, a timeout (the process tree is killed)
    /// and a non-zero exit all come back in the result. Cancellation throws.
    /// </summary>
    public async Task<CliCommandResult> RunCommandAsync(string executablePath, string arguments, int timeoutMilliseconds, CancellationToken cancellationToken, string toolName, string workingDirectory)
    {
        var result = new CliCommandResult { ToolName = toolName, Command = $"{toolName} {arguments}".Trim() };
        var watch = Stopwatch.StartNew();
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(executablePath, arguments)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = workingDirectory
                }
            };
            process.Start();
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(timeoutMilliseconds);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(true); } catch { }
                cancellationToken.ThrowIfCancellationRequested();
                result.TimedOut = true;
                result.Error = $"{toolName} {timeoutMilliseconds} ms icinde yanit vermedi.";
                return result;
            }

            result.ExitCode = process.ExitCode;
            result.Output = await output;
            result.RawStdErr = await error;
            if (result.ExitCode != 0)
                result.Error = string.IsNullOrWhiteSpace(result.RawStdErr) ? $"{toolName} cikis kodu {result.ExitCode}." : result.RawStdErr.Trim();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            result.ExceptionMessage = ex.Message;
            result.Error = $"{toolName} calistirilamadi: {ex.Message}";
        }
        finally
        {
            result.DurationMs = watch.ElapsedMilliseconds;
        }

        return result;
    }

    public bool LooksLikeTrustError(string text)
    {
        return !string.IsNullOrWhiteSpace(text) && TrustMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads plist XML (key/value pairs at any depth), JSON (leaf names at any depth) or
    /// "Key: Value" lines. A key seen twice keeps its first value; keys ignore case.
    /// </summary>
    public Dictionary<string, string> ParseStructuredOutput(string? output)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(output))
            return map;

        var text = output.Trim();
        if (text.Contains("<plist", StringComparison.OrdinalIgnoreCase) || text.StartsWith("<?xml", StringComparison.Ordinal))
        {
            foreach (Match match in PlistPairRegex.Matches(text))
                map.TryAdd(match.Groups["key"].Value.Trim(), match.Groups["bool"].Success ? match.Groups["bool"].Value : System.Net.WebUtility.HtmlDecode(match.Groups["value"].Value.Trim()));
            return map;
        }

        if (text.StartsWith('{') || text.StartsWith('['))
        {
            try
            {
                using var document = JsonDocument.Parse(text);
                AddJson(map, string.Empty, document.RootElement);
                return map;
            }
            catch (JsonException)
            {
            }
        }

        foreach (var line in text.Split('\n'))
        {
            var separator = line.IndexOf(':');
            if (separator > 0)
                map.TryAdd(line[..separator].Trim(), line[(separator + 1)..].Trim());
        }

        return map;
    }

    public Dictionary<string, string> MergeStructuredOutputs(params string?[] outputs)
    {
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var output in outputs)
        foreach (var pair in ParseStructuredOutput(output))
            merged.TryAdd(pair.Key, pair.Value);
        return merged;
    }

    /// <summary>The first key whose value is a whole number (commas and spaces ignored).</summary>
    public static long? TryParseLong(IReadOnlyDictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var raw) && long.TryParse(raw?.Replace(",", string.Empty).Trim(), out var number))
                return number;
        }

        return null;
    }

    public bool TryDetectPhysicalAppleDevice(out string displayText) => TryDetectPhysicalAppleDevice(out displayText, out _);

    /// <summary>
    /// Asks Windows for connected devices (pnputil /enum-devices /connected) and takes the first
    /// whose instance id carries Apple's USB vendor id; its description is the display text.
    /// </summary>
    public bool TryDetectPhysicalAppleDevice(out string displayText, out string rawOutput)
    {
        var run = RunSystemReadOnlyCommandAsync("pnputil.exe", "/enum-devices /connected", CancellationToken.None, 8000).GetAwaiter().GetResult();
        rawOutput = run.Output;
        displayText = string.Empty;
        foreach (var block in Regex.Split(run.Output.Replace("\r\n", "\n"), @"\n\s*\n"))
        {
            if (!block.Contains(AppleUsbVendorId, StringComparison.OrdinalIgnoreCase))
                continue;
            var description = Regex.Match(block, @"(?m)^\s*Device Description:\s*(?<value>.+)$");
            displayText = description.Success ? description.Groups["value"].Value.Trim() : "Apple Mobile Device";
            return true;
        }

        return false;
    }

    private static void AddJson(Dictionary<string, string> map, string name, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                    AddJson(map, property.Name, property.Value);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    AddJson(map, name, item);
                break;
            default:
                if (name.Length > 0)
                    map.TryAdd(name, element.ToString());
                break;
        }
    }
}
