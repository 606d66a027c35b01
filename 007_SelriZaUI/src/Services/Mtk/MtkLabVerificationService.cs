/*
 * Builds and fills a lab verification session without sending any command to the device.
 * CreateSession captures a snapshot of the detected device, the support match, the engine state
 * and the safety state. RunReadOnlyTests and RunDryRunSimulation each turn a fixed list of checks
 * into numbered steps with a status and a blocking flag, and a run fails only when a blocking step
 * ends Blocked or Failed. Each run attaches hashed evidence, then Merge appends its steps and
 * evidence to the session and updates the final status, so the session gathers all runs in call
 * order for the recommendation service to read.
 */
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkLabVerificationService : IMtkLabVerificationService
{
    /// <summary>
    /// A new session starts InProgress; without a matched profile it is NotCertified at
    /// Tier0_Unknown.
    /// </summary>
    public MtkLabVerificationSession CreateSession(string operatorName, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile? engineProfile, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate)
        => new() { OperatorName = operatorName, DeviceSnapshot = CreateSnapshot(deviceInfo, support, engineStatus, safetyGate), SupportProfile = support.Profile, EngineProfile = engineProfile, CertificationStatus = support.Profile?.CertificationStatus ?? MtkCertificationStatus.NotCertified, SupportTier = support.Profile?.SupportTier ?? MtkSupportTier.Tier0_Unknown, FinalStatus = MtkLabVerificationStatus.InProgress };

    /// <summary>
    /// CurrentSlot is always empty here, and PnpName takes the first raw signal or empty. For
    /// MatchedSupportProfile, a null profile gives null plus a space plus null, which is a single
    /// space; FirstVisible treats that as blank and moves on to the chipset, also null, so the
    /// result is empty.
    /// </summary>
    public MtkLabDeviceSnapshot CreateSnapshot(MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate)
        => new()
        {
            UsbMode = deviceInfo.BootMode, Port = deviceInfo.Port, Vid = deviceInfo.Vid, Pid = deviceInfo.Pid, DeviceName = FirstVisible(deviceInfo.Model, deviceInfo.Brand, deviceInfo.Product),
            PnpName = deviceInfo.RawSignals.FirstOrDefault() ?? string.Empty, FastbootSerial = deviceInfo.Serial, FastbootProduct = deviceInfo.Product, BootloaderState = deviceInfo.BootloaderState,
            CurrentSlot = string.Empty, Chipset = FirstVisible(deviceInfo.Chipset, support.Profile?.Chipset), MatchedSupportProfile = FirstVisible(support.Profile?.Brand + " " + support.Profile?.Model, support.Profile?.Chipset),
            MatchType = support.MatchType, EngineStatus = engineStatus, SafetyStatus = safetyGate.Passed ? "PASS" : "BLOCKED"
        };

    public MtkLabVerificationResult RunReadOnlyTests(MtkLabVerificationSession session, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile? engineProfile, MtkEngineStatus engineStatus, MtkSafetyCheckResult safetyGate, MtkValidationResult? matrixValidation, MtkOperationEligibilityResult eligibility)
    {
        // The run starts as PassedReadOnly and is downgraded only by the blocking check after all
        // steps are added.
        var result = new MtkLabVerificationResult { Status = MtkLabVerificationStatus.PassedReadOnly };
        // Only the first three checks are blocking: device found, single device and supported USB
        // mode. Every later check can at most yield Warning or Skipped, so none of them can fail
        // the run.
        Add(result, "USB/PNP cihaz algilama", deviceInfo.DeviceFound ? MtkLabStepStatus.Passed : MtkLabStepStatus.Blocked, true, deviceInfo.Message);
        Add(result, "Tek cihaz dogrulama", deviceInfo.MultipleDevicesFound ? MtkLabStepStatus.Failed : MtkLabStepStatus.Passed, true, deviceInfo.MultipleDevicesFound ? "Birden fazla cihaz var." : "Tek cihaz veya cihaz yok.");
        Add(result, "USB mode dogrulama", deviceInfo.BootMode == MtkBootMode.Unsupported ? MtkLabStepStatus.Blocked : MtkLabStepStatus.Passed, true, deviceInfo.BootMode.ToString());
        Add(result, "COM port dogrulama", string.IsNullOrWhiteSpace(deviceInfo.Port) ? MtkLabStepStatus.Warning : MtkLabStepStatus.Passed, false, FirstVisible(deviceInfo.Port));
        Add(result, "VID/PID parse", string.IsNullOrWhiteSpace(deviceInfo.Vid) ? MtkLabStepStatus.Warning : MtkLabStepStatus.Passed, false, FirstVisible(deviceInfo.Vid) + "/" + FirstVisible(deviceInfo.Pid));
        // This check passes only in Fastboot mode with a product name; otherwise it is Skipped
        // rather than Warning.
        Add(result, "Fastboot read-info", deviceInfo.BootMode == MtkBootMode.Fastboot && !string.IsNullOrWhiteSpace(deviceInfo.Product) ? MtkLabStepStatus.Passed : MtkLabStepStatus.Skipped, false, FirstVisible(deviceInfo.Product));
        Add(result, "Support matrix match", support.Profile != null ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, support.MatchType + " / " + support.Status);
        Add(result, "Profile parse", engineProfile != null ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, engineProfile?.ProfileName ?? "Profile yok");
        Add(result, "Profile test", engineStatus == MtkEngineStatus.ExternalReady ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, engineStatus.ToString());
        Add(result, "Safety state check", safetyGate.Passed ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, safetyGate.Message);
        // A null validation result means the check was not run, so it is Skipped; otherwise the
        // error and warning counts go into the message.
        Add(result, "Matrix validation", matrixValidation == null ? MtkLabStepStatus.Skipped : matrixValidation.IsValid ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, matrixValidation == null ? "Matrix validation calistirilmadi." : $"Errors={matrixValidation.ErrorCount}, Warnings={matrixValidation.WarningCount}");
        Add(result, "Eligibility preview", eligibility.CanRun ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, eligibility.Summary);
        if (result.Steps.Any(x => x.Blocking && x.Status is MtkLabStepStatus.Blocked or MtkLabStepStatus.Failed)) result.Status = MtkLabVerificationStatus.Failed;
        result.Message = result.Status == MtkLabVerificationStatus.PassedReadOnly ? "Read-only testler tamamlandi." : "Read-only testlerde bloklayici hata var.";
        // The evidence details are the final message, so the stored hash distinguishes the success
        // text from the failure text.
        AddEvidence(result, MtkLabEvidenceType.ReadOnlyTestResult, "Read-only test sonucu", result.Message);
        Merge(session, result);
        return result;
    }

    public MtkLabVerificationResult RunDryRunSimulation(MtkLabVerificationSession session, MtkUnlockPlan unlockPlan, MtkUnlockPlan relockPlan, MtkOperationEligibilityResult unlockEligibility, MtkOperationEligibilityResult relockEligibility, MtkOperationResult? dryRunResult)
    {
        var result = new MtkLabVerificationResult { Status = MtkLabVerificationStatus.PassedDryRun };
        // Only the unlock plan is blocking: an empty unlock command list fails the run, while an
        // empty relock plan is only a Warning.
        Add(result, "Unlock dry-run plani", unlockPlan.Commands.Count > 0 ? MtkLabStepStatus.Passed : MtkLabStepStatus.Blocked, true, $"Steps={unlockPlan.Commands.Count}; Disabled={string.Join(" | ", unlockEligibility.DisabledReasons)}");
        Add(result, "Relock dry-run plani", relockPlan.Commands.Count > 0 ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, $"Steps={relockPlan.Commands.Count}; Disabled={string.Join(" | ", relockEligibility.DisabledReasons)}");
        // A null dry-run result means the engine was not executed; the plans and eligibility are
        // still recorded as a Skipped step.
        Add(result, "DryRun sonucu", dryRunResult == null ? MtkLabStepStatus.Skipped : dryRunResult.Success ? MtkLabStepStatus.Passed : MtkLabStepStatus.Warning, false, dryRunResult?.Message ?? "DryRun engine calistirilmadi; plan/eligibility kaydedildi.");
        // This evidence is added before the status check, so it is present even when the run
        // fails. The recommendation service treats DryRunPlanResult evidence as a finished dry
        // run, but it tests blocking steps first.
        AddEvidence(result, MtkLabEvidenceType.DryRunPlanResult, "DryRun simülasyon sonucu", "Unlock=" + unlockEligibility.Summary + "; Relock=" + relockEligibility.Summary);
        if (result.Steps.Any(x => x.Blocking && x.Status is MtkLabStepStatus.Blocked or MtkLabStepStatus.Failed)) result.Status = MtkLabVerificationStatus.Failed;
        result.Message = result.Status == MtkLabVerificationStatus.PassedDryRun ? "DryRun simülasyon kaydedildi." : "DryRun simülasyonda bloklayici hata var.";
        Merge(session, result);
        return result;
    }

    /// <summary>
    /// Order is 1-based within one result, so after a read-only run and a dry run the session list
    /// holds orders 1 to 12 and then 1 to 3.
    /// </summary>
    private static void Add(MtkLabVerificationResult result, string name, MtkLabStepStatus status, bool blocking, string message)
        => result.Steps.Add(new MtkLabVerificationStep { Order = result.Steps.Count + 1, StepName = name, Status = status, Blocking = blocking, Message = message });

    /// <summary>
    /// The hash covers only the details text, not the type or summary.
    /// </summary>
    private static void AddEvidence(MtkLabVerificationResult result, MtkLabEvidenceType type, string summary, string details)
        => result.Evidence.Add(new MtkLabEvidence { Type = type, Summary = summary, Details = details, Hash = HashText(details) });

    private static void Merge(MtkLabVerificationSession session, MtkLabVerificationResult result)
    {
        // UpdatedAt uses local time.
        session.UpdatedAt = DateTime.Now;
        // FinalStatus takes the status of the latest run unless an earlier run already failed.
        // Steps from earlier runs stay in the list, including any blocking failures.
        session.Steps.AddRange(result.Steps); session.Evidence.AddRange(result.Evidence); session.FinalStatus = session.FinalStatus == MtkLabVerificationStatus.Failed ? session.FinalStatus : result.Status;
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or empty when all are null or blank; for
    /// example null, " ", " A52 " gives "A52".
    /// </summary>
    private static string FirstVisible(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as 64 uppercase hex characters.
    /// </summary>
    private static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
