using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Checks an external engine run before anything starts: engine path, AP present, no slot or
/// option outside the current scope (normal CSC, USERDATA, PIT, Re-Partition, NAND Erase), a
/// complete safety checklist, and path lengths. Blocking checks stop the run; the rest are warnings.
/// </summary>
public class SamsungExternalPreflightService : ISamsungExternalPreflightService
{
    private const int LongPathLimit = 240;

    public SamsungExternalPreflightResult Validate(SamsungExternalEngineOptions options, SamsungFlashPlan plan, IReadOnlyList<SamsungFlashCommand> commands, SamsungFlashConfirmationSnapshot? snapshot)
    {
        var result = new SamsungExternalPreflightResult();
        var csc = plan.Package.GetFile(SamsungFirmwareSlot.CSC);
        Check(result, "Engine yolu", !string.IsNullOrWhiteSpace(options.ExecutablePath) && File.Exists(options.ExecutablePath), true, "External engine yolu bos veya dosya yok.");
        Check(result, "AP dosyasi", plan.Package.GetFile(SamsungFirmwareSlot.AP) is not null, true, "AP dosyasi secilmedi.");
        Check(result, "HOME_CSC", csc is not null, false, "HOME_CSC secilmedi; cihaz verisi korunur ama CSC guncellenmez.");
        Check(result, "CSC modu", csc is null || csc.IsHomeCsc, true, "Normal CSC ilk gercek test kapsami disinda.");
        Check(result, "USERDATA", plan.Package.GetFile(SamsungFirmwareSlot.USERDATA) is null && commands.All(x => x.CommandType != SamsungFlashCommandType.FlashUserData), true, "USERDATA bu fazda kapali.");
        Check(result, "PIT", string.IsNullOrWhiteSpace(plan.Package.PitFilePath) && commands.All(x => x.CommandType != SamsungFlashCommandType.SendPit), true, "PIT write bu fazda kapali.");
        Check(result, "Re-Partition", !plan.Options.RePartition, true, "Re-Partition bu fazda kapali.");
        Check(result, "NAND Erase", !plan.Options.NandErase, true, "NAND Erase bu fazda kapali.");
        Check(result, "Checklist", snapshot?.Checklist?.IsComplete == true, true, "Safety checklist eksik.");
        Check(result, "Path uzunlugu", plan.Package.Files.Values.All(x => x.FilePath.Length <= LongPathLimit), false, $"{LongPathLimit} karakterden uzun dosya yolu var; engine yolu kesebilir.");

        result.CrossCheckResult = new SamsungEngineCrossCheckResult { IsConsistent = options.EngineValidateOk && result.BlockedReasons.Count == 0 };
        result.ReadyForNextPhase = result.BlockedReasons.Count == 0;
        result.ReadyForRealFlashCandidate = result.ReadyForNextPhase && options.EngineValidateOk && options.SupportsCommandLineAutomation == true && !options.IsGuiOnlyEngine;
        return result;
    }

    private static void Check(SamsungExternalPreflightResult result, string name, bool passed, bool blocking, string message)
    {
        result.Checks.Add(new SamsungExternalPreflightCheck { Name = name, Passed = passed, Blocking = blocking, Message = passed ? "OK" : message });
        if (passed)
            return;
        if (blocking)
            result.BlockedReasons.Add(message);
        else
            result.Warnings.Add(message);
    }
}
