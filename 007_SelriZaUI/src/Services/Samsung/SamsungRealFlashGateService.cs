/*
 * Decides whether a real flash may go ahead by running a fixed series of pass/block checks over
 * the license, the device, the firmware plan, the user's confirmation and earlier external-engine
 * results. Each check adds one line to the gate's PassedChecks or BlockedReasons, and IsAllowed
 * depends only on whether BlockedReasons stayed empty. The engine-result flags are set on the gate
 * first, so they both drive later checks and stay visible to the caller. When a plan is in expert
 * service mode with a model code, the CSC, USERDATA, PIT, re-partition, NAND erase and
 * Critical-risk rules are relaxed. A short OK/BLOCKED requirement summary is appended for display.
 */
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public sealed class SamsungRealFlashGateService : ISamsungRealFlashGateService
{
    /// <summary>
    /// Every check runs even after one fails, so BlockedReasons lists all problems at once. A null
    /// engine result or preview counts as a failure because each test compares with `== true`.
    /// </summary>
    public SamsungRealFlashGate Validate(
        bool licensedAccessGranted,
        bool realFlashModeEnabled,
        int detectedDeviceCount,
        SamsungDetectedDevice? selectedDevice,
        SamsungFlashPlan plan,
        SamsungExternalCommandPreview? preview,
        SamsungFlashConfirmationSnapshot? snapshot,
        SamsungExternalEngineOptions options,
        SamsungEngineDeviceCheckResult? engineDetectResult,
        SamsungEngineDeviceCheckResult? engineHandshakeResult,
        SamsungEngineDeviceCheckResult? writePipelineDryRunResult,
        string modelCode,
        string confirmationText)
    {
        // Protocol preflight is read from the dry-run result. It needs Success plus a check text
        // that contains "Protocol timeout profile selected", matched case-insensitively. Dry-run
        // OK instead needs Success and the code "WRITE_PIPELINE_DRY_RUN_OK".
        var gate = new SamsungRealFlashGate
        {
            EngineDetectOk = engineDetectResult?.Success == true,
            EngineHandshakeOk = engineHandshakeResult?.Success == true,
            ProtocolSessionPreflightOk = writePipelineDryRunResult?.Success == true && writePipelineDryRunResult.Checks.Any(x => x.Contains("Protocol timeout profile selected", StringComparison.OrdinalIgnoreCase)),
            WritePipelineDryRunOk = writePipelineDryRunResult?.Success == true && string.Equals(writePipelineDryRunResult.Code, "WRITE_PIPELINE_DRY_RUN_OK", StringComparison.OrdinalIgnoreCase),
            EngineValidateOk = options.EngineValidateOk,
            CrossCheckConsistent = preview?.CrossCheckResult?.IsConsistent == true,
            EngineWriteEnabled = SamsungEngineWriteLock.EngineWriteEnabled
        };

        Check(gate, licensedAccessGranted, "Lisans guard onayi var.", "RequireLicensedAccess onayi yok.");
        Check(gate, realFlashModeEnabled, "Gercek flash modu kullanici tarafindan acildi.", "Gercek flash modu kapali.");
        Check(gate, selectedDevice?.IsLikelyDownloadMode == true, "Download Mode cihaz secili.", "Download Mode cihaz secili degil.");
        // Exactly one device must be detected; both zero and two or more block.
        Check(gate, detectedDeviceCount == 1, "Tek cihaz algilandi.", "Birden fazla cihaz var veya cihaz sayisi net degil.");

        var bl = plan.Package.GetFile(SamsungFirmwareSlot.BL);
        var ap = plan.Package.GetFile(SamsungFirmwareSlot.AP);
        var cp = plan.Package.GetFile(SamsungFirmwareSlot.CP);
        var csc = plan.Package.GetFile(SamsungFirmwareSlot.CSC);
        // CSC counts toward this only when it is HOME_CSC. For example, a plan holding only a
        // normal CSC in service mode passes the CSC-mode check below but still blocks here,
        // because anySelected is false.
        var anySelected = bl is not null || ap is not null || cp is not null || csc?.IsHomeCsc == true;
        Check(gate, anySelected, "En az bir yazilabilir slot secili.", "En az bir yazilabilir slot secilmelidir: BL, AP, CP veya HOME_CSC.");
        // An unselected slot adds a passed note rather than a block, so a single-slot flash is
        // possible.
        CheckSelectedFile(gate, bl, "BL");
        CheckSelectedFile(gate, ap, "AP");
        CheckSelectedFile(gate, cp, "CP");
        CheckSelectedFile(gate, csc, "HOME_CSC");
        // Computed once and reused by the relaxed checks below and by the summary.
        var serviceRecoveryMode = IsServiceRecoveryMode(plan);
        // Passes when there is no CSC or it is HOME_CSC. A normal CSC passes only in service
        // recovery mode.
        Check(gate, csc is null || csc.IsHomeCsc || serviceRecoveryMode, "CSC modu uygun.", "Normal CSC kapali; HOME_CSC kullanin veya CSC slotunu bos birakin.");
        Check(gate, plan.Package.GetFile(SamsungFirmwareSlot.USERDATA) is null || serviceRecoveryMode, "USERDATA kapsami uygun.", "USERDATA bu fazda kapali.");
        Check(gate, string.IsNullOrWhiteSpace(plan.Package.PitFilePath) || serviceRecoveryMode, "PIT kapsami uygun.", "PIT bu fazda kapali.");
        Check(gate, !plan.Options.RePartition || serviceRecoveryMode, "Re-Partition kapsami uygun.", "Re-Partition bu fazda kapali.");
        Check(gate, !plan.Options.NandErase || serviceRecoveryMode, "NAND Erase kapsami uygun.", "NAND Erase bu fazda kapali.");
        Check(gate, plan.RiskLevel != SamsungFlashRiskLevel.Critical || serviceRecoveryMode, "Risk seviyesi kabul edildi.", "Critical riskte gercek flash kapali.");
        // Blocking errors and the MD5/archive result are not waived by service mode.
        Check(gate, plan.BlockingErrors.Count == 0, "Blocking error yok.", "Flash planinda blocking error var.");
        Check(gate, !HasFailedArchiveOrMd5(plan), "MD5/arsiv kontrolunde engel yok.", "MD5 veya arsiv kontrolu basarisiz.");
        Check(gate, snapshot is not null, "Final confirmation snapshot var.", "Final confirmation snapshot yok.");
        Check(gate, snapshot?.Checklist?.IsComplete == true, "Safety checklist tamam.", "Safety checklist eksik.");
        Check(gate, !string.IsNullOrWhiteSpace(modelCode), "Model kodu girildi.", "Model kodu girilmedi.");
        // The text is trimmed, then compared ordinally and case-sensitively, so " FLASH ONAY "
        // passes while "flash onay" blocks. A null text trims to null and fails.
        Check(gate, string.Equals(confirmationText?.Trim(), "FLASH ONAY", StringComparison.Ordinal), "FLASH ONAY metni dogru.", "FLASH ONAY metni dogru girilmedi.");
        // The engine path is checked on disk at validation time, not only for being non-blank.
        Check(gate, !string.IsNullOrWhiteSpace(options.ExecutablePath) && File.Exists(options.ExecutablePath), "External engine yolu gecerli.", "External engine yolu gecersiz.");
        // Anything other than true, including an unknown capability, blocks.
        Check(gate, options.SupportsCommandLineAutomation == true, "Engine CLI automation destekli.", "Engine CLI automation capability bilinmiyor veya desteklenmiyor.");
        Check(gate, !options.IsGuiOnlyEngine, "Engine GUI-only degil.", "GUI-only engine otomatik flash icin blocked.");
        Check(gate, gate.EngineDetectOk, "Engine detect OK.", "Engine detect fail veya calistirilmadi.");
        Check(gate, gate.EngineHandshakeOk, "Engine handshake OK.", "Engine handshake fail veya calistirilmadi.");
        Check(gate, gate.EngineValidateOk, "Engine validate --json basarili.", "Engine validate --json basarisiz veya calistirilmadi.");
        Check(gate, gate.CrossCheckConsistent, "UI pre-flight ve engine validate tutarli.", "UI pre-flight ve engine validate cross-check tutarsiz veya yok.");
        Check(gate, gate.ProtocolSessionPreflightOk, "Protocol session preflight OK.", "Protocol session preflight OK degil veya calistirilmadi.");
        Check(gate, gate.WritePipelineDryRunOk, "Write pipeline dry-run OK.", "Write pipeline dry-run OK degil veya calistirilmadi.");
        Check(gate, gate.EngineWriteEnabled, "Engine write fazi aktif.", "Engine write phase kapali.");
        Check(gate, preview?.ReadyForRealFlashCandidate == true, "Pre-flight ReadyForRealFlashCandidate true.", "Pre-flight gercek flash adayi olarak hazir degil.");

        // Blocks added by CheckSelectedFile count here too, since they go into the same list.
        gate.IsAllowed = gate.BlockedReasons.Count == 0;
        // This list is for display only and does not feed IsAllowed. Its risky-options line covers
        // only USERDATA, PIT, NAND erase and re-partition; it leaves out the CSC and risk-level
        // checks.
        gate.RequirementSummary.AddRange(
        [
            FormatRequirement("Lisans aktif", licensedAccessGranted),
            FormatRequirement("En az bir slot hazir", anySelected),
            FormatRequirement("Riskli secenekler kapali veya servis modunda", serviceRecoveryMode || (plan.Package.GetFile(SamsungFirmwareSlot.USERDATA) is null && string.IsNullOrWhiteSpace(plan.Package.PitFilePath) && !plan.Options.NandErase && !plan.Options.RePartition)),
            FormatRequirement("Engine detect", gate.EngineDetectOk),
            FormatRequirement("Engine handshake", gate.EngineHandshakeOk),
            FormatRequirement("Engine validate", gate.EngineValidateOk),
            FormatRequirement("UI / Engine cross-check", gate.CrossCheckConsistent),
            FormatRequirement("Protocol session preflight", gate.ProtocolSessionPreflightOk),
            FormatRequirement("Write pipeline dry-run", gate.WritePipelineDryRunOk),
            FormatRequirement("Final checklist", snapshot?.Checklist?.IsComplete == true),
            FormatRequirement("Model onayi", !string.IsNullOrWhiteSpace(modelCode)),
            FormatRequirement("FLASH ONAY", string.Equals(confirmationText?.Trim(), "FLASH ONAY", StringComparison.Ordinal)),
            FormatRequirement("EngineWriteEnabled", gate.EngineWriteEnabled)
        ]);

        return gate;
    }

    /// <summary>
    /// Both the flag and a non-blank expert model code are needed; the flag with a blank code gives
    /// false.
    /// </summary>
    private static bool IsServiceRecoveryMode(SamsungFlashPlan plan)
    {
        return plan.Options.ExpertServiceMode && !string.IsNullOrWhiteSpace(plan.Options.ExpertModelCode);
    }

    /// <summary>
    /// Archive readability matters only for the AP slot. An MD5 result blocks only if it was
    /// checked and found invalid, so an unchecked MD5 never blocks.
    /// </summary>
    private static bool HasFailedArchiveOrMd5(SamsungFlashPlan plan)
    {
        return plan.ArchiveAnalyses.Any(x => (x.Slot == SamsungFirmwareSlot.AP && !x.IsReadable) || (x.Md5.WasChecked && !x.Md5.IsValid));
    }

    /// <summary>
    /// Steps run in order: size, existence, then a real open. The first failure adds one reason and
    /// stops. A size of zero or less blocks before the disk is touched. The open uses
    /// FileShare.ReadWrite so a file another process holds for writing can still be opened, and any
    /// exception's message becomes the block reason.
    /// </summary>
    private static void CheckSelectedFile(SamsungRealFlashGate gate, SamsungFirmwareFile? file, string label)
    {
        if (file is null)
        {
            gate.PassedChecks.Add($"{label} secilmedi; tek slot flash icin zorunlu degil.");
            return;
        }

        if (file.SizeBytes <= 0)
        {
            gate.BlockedReasons.Add($"{label} dosya boyutu gecersiz.");
            return;
        }

        if (!File.Exists(file.FilePath))
        {
            gate.BlockedReasons.Add($"{label} dosyasi bulunamadi.");
            return;
        }

        try
        {
            using var _ = File.Open(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            gate.PassedChecks.Add($"{label} dosyasi okunabilir.");
        }
        catch (Exception ex)
        {
            gate.BlockedReasons.Add($"{label} dosyasi okunamadi: {ex.Message}");
        }
    }

    /// <summary>
    /// Each call adds exactly one entry, to either PassedChecks or BlockedReasons.
    /// </summary>
    private static void Check(SamsungRealFlashGate gate, bool condition, string pass, string block)
    {
        if (condition) gate.PassedChecks.Add(pass);
        else gate.BlockedReasons.Add(block);
    }

    /// <summary>
    /// FormatRequirement("Engine detect", false) yields "[BLOCKED] Engine detect".
    /// </summary>
    private static string FormatRequirement(string name, bool ok) => $"[{(ok ? "OK" : "BLOCKED")}] {name}";
}
