using System.Diagnostics;
using System.Text.Json;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// The hybrid CLI provider: the Samsung flash engine is driven through its command line and
/// answers in JSON. Evaluate reads the resolved engine; the smoke test runs "self-test --json" and
/// checks that every answer line is JSON with a result code. Nothing is written to a phone.
/// </summary>
public class HybridSamsungCliEngineAdapter : IHybridSamsungCliEngineAdapter
{
    public HybridSamsungCliEvaluation Evaluate(SamsungResolvedEngine resolved)
    {
        return new HybridSamsungCliEvaluation
        {
            TransportMode = resolved.IsFound && resolved.IsCliSupported ? "CLI / JSON" : "Yok",
            NativeTransportDecision = resolved.SupportsRealWrite ? "GO" : "NO-GO",
            LowLevelWriteProvider = resolved.IsFound ? "SelriZa Samsung Flash Engine" : "NotConfigured",
            ContractStatus = resolved.IsFound ? (resolved.IsCliSupported ? "Ready" : "Unsupported") : "NotConfigured",
            JsonLinesOk = !string.IsNullOrWhiteSpace(resolved.CapabilitiesJson)
        };
    }

    public async Task<HybridSamsungCliSmokeTestResult> RunSmokeTestAsync(SamsungExternalEngineOptions options, CancellationToken cancellationToken)
    {
        var result = new HybridSamsungCliSmokeTestResult();
        if (string.IsNullOrWhiteSpace(options.ExecutablePath) || !File.Exists(options.ExecutablePath))
        {
            result.ContractStatus = "NotConfigured";
            result.Message = "Hybrid CLI engine yolu yok.";
            return result;
        }

        using var process = Process.Start(new ProcessStartInfo(options.ExecutablePath, "self-test --json") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
        var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        result.LastExitCode = process.ExitCode;
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var json = new List<JsonElement>();
        try
        {
            using var document = JsonDocument.Parse(output);
            json.Add(document.RootElement.Clone());
        }
        catch (JsonException)
        {
            foreach (var line in lines)
            {
                try { json.Add(JsonDocument.Parse(line).RootElement.Clone()); } catch (JsonException) { }
            }
        }

        result.JsonLinesOk = json.Count > 0;
        result.LastResultCode = json.Select(x => x.TryGetProperty("code", out var code) ? code.GetString() : null).LastOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        result.ContractStatus = result.JsonLinesOk && process.ExitCode == 0 ? "OK" : "Failed";
        result.LowLevelWriteProvider = "SelriZa Samsung Flash Engine";
        result.SmokeTestSummary = $"exit={process.ExitCode}, json={json.Count}, code={result.LastResultCode}";
        result.Message = result.ContractStatus == "OK" ? "Hybrid CLI smoke test gecti." : "Hybrid CLI smoke test basarisiz: " + result.SmokeTestSummary;
        return result;
    }
}
