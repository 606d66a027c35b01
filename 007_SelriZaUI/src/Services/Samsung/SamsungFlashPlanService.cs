using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Builds the flash plan from the analysed firmware package and the chosen options: the risk
/// level, warnings and the errors that block the plan.
/// </summary>
public class SamsungFlashPlanService : ISamsungFlashPlanService
{
    public SamsungFlashPlan BuildPlan(SamsungFirmwarePackage package, SamsungAdvancedFlashOptions options)
    {
        var plan = new SamsungFlashPlan { Package = package, Options = options };
        var csc = package.GetFile(SamsungFirmwareSlot.CSC);
        if (package.GetFile(SamsungFirmwareSlot.AP) is null)
            plan.BlockingErrors.Add("AP dosyasi secilmedi.");
        if (csc is not null && !csc.IsHomeCsc)
            plan.Warnings.Add("Normal CSC secili: cihaz verisi silinir.");
        if (csc is null)
            plan.Warnings.Add("HOME_CSC secilmedi.");
        foreach (var file in package.Files.Values.Where(x => x.IsSuspiciousName))
            plan.Warnings.Add($"{file.FileName}: dosya adi beklenen Samsung bicimine uymuyor.");

        plan.RiskLevel = options.NandErase || options.RePartition ? SamsungFlashRiskLevel.Critical
            : package.GetFile(SamsungFirmwareSlot.USERDATA) is not null || !string.IsNullOrWhiteSpace(package.PitFilePath) || csc is { IsHomeCsc: false } ? SamsungFlashRiskLevel.High
            : package.GetFile(SamsungFirmwareSlot.BL) is not null ? SamsungFlashRiskLevel.Medium
            : SamsungFlashRiskLevel.Low;
        plan.DryRunResult = plan.IsDryRunSuccessful ? "Dry-run plani hazir." : "Dry-run plani engellendi: " + string.Join(" ", plan.BlockingErrors);
        return plan;
    }
}
