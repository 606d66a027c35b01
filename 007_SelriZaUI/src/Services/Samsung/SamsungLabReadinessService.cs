using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Summarises whether a lab write test could start: one device in Download Mode, a plan without
/// blocking errors, a CLI engine that validated, a clean pre-flight, and the engine detect,
/// handshake and write-pipeline dry-run results. The build's write lock is reported apart.
/// </summary>
public class SamsungLabReadinessService : ISamsungLabReadinessService
{
    public SamsungLabReadinessResult Build(
        SamsungDetectedDevice? device,
        int detectedDeviceCount,
        SamsungFlashPlan? plan,
        SamsungExternalEngineOptions? options,
        SamsungExternalCommandPreview? preview,
        SamsungRealFlashGate? gate,
        SamsungEngineDeviceCheckResult? detect,
        SamsungEngineDeviceCheckResult? handshake,
        SamsungEngineDeviceCheckResult? dryRun)
    {
        var result = new SamsungLabReadinessResult
        {
            EngineWriteEnabled = SamsungEngineWriteLock.EngineWriteEnabled,
            EngineDetectResult = detect,
            EngineHandshakeResult = handshake,
            WritePipelineDryRunResult = dryRun,
            CreatedAt = DateTime.Now
        };
        void Check(string name, bool passed, string message) => result.Checks.Add(new SamsungExternalPreflightCheck { Name = name, Passed = passed, Blocking = true, Message = passed ? "OK" : message });
        Check("Cihaz", device?.IsLikelyDownloadMode == true && detectedDeviceCount == 1, "Tek bir Download Mode cihaz secilmeli.");
        Check("Flash plani", plan is not null && plan.BlockingErrors.Count == 0, "Flash planinda blocking error var veya plan yok.");
        Check("Engine", options is not null && options.SupportsCommandLineAutomation == true && !options.IsGuiOnlyEngine && options.EngineValidateOk, "CLI engine validate edilmedi.");
        Check("Pre-flight", preview?.PreflightResult.ReadyForNextPhase == true, "Pre-flight engeli var veya calistirilmadi.");
        Check("Engine detect", detect?.Success == true, "Engine detect basarisiz veya calistirilmadi.");
        Check("Engine handshake", handshake?.Success == true, "Engine handshake basarisiz veya calistirilmadi.");
        Check("Write pipeline dry-run", dryRun?.Success == true, "Write pipeline dry-run basarisiz veya calistirilmadi.");
        result.IsReadyExceptWriteLock = result.Checks.All(x => x.Passed);
        result.FinalTestChecklist.AddRange(result.Checks.Select(x => $"[{(x.Passed ? "OK" : "X")}] {x.Name}: {x.Message}"));
        result.FinalTestChecklist.Add(SamsungEngineWriteLock.RealWriteAllowed ? "[OK] Build yazmaya izin veriyor." : "[X] Public build: gercek yazma kapali.");
        if (gate is not null)
            result.FinalTestChecklist.AddRange(gate.BlockedReasons.Select(x => "[X] Gate: " + x));
        return result;
    }
}
