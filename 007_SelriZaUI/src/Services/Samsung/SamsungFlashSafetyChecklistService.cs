using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Fills the safety checklist from the selected device and the plan (the read-warning items count
/// as done only when the technician acknowledged them), and freezes it with the model code into the
/// confirmation snapshot of one operation.
/// </summary>
public class SamsungFlashSafetyChecklistService : ISamsungFlashSafetyChecklistService
{
    public SamsungFlashSafetyChecklist BuildChecklist(SamsungDetectedDevice? device, SamsungFlashPlan plan, bool acknowledged)
    {
        var csc = plan.Package.GetFile(SamsungFirmwareSlot.CSC);
        return new SamsungFlashSafetyChecklist
        {
            DeviceDetectedInDownloadMode = device?.IsLikelyDownloadMode == true,
            BatteryWarningRead = acknowledged,
            UsbCableWarningRead = acknowledged,
            OfficialStockFirmwareSelected = acknowledged && plan.Package.Files.Values.All(x => !x.IsSuspiciousName),
            ApFilePresent = plan.Package.GetFile(SamsungFirmwareSlot.AP) is not null,
            WritableSlotPresent = plan.Package.Files.Keys.Any(x => x is SamsungFirmwareSlot.BL or SamsungFirmwareSlot.AP or SamsungFirmwareSlot.CP) || csc?.IsHomeCsc == true,
            Md5ArchiveResultAccepted = plan.ArchiveAnalyses.All(x => x.IsReadable && (!x.Md5.WasChecked || x.Md5.IsValid)),
            CscModeAcknowledged = acknowledged && (csc is null || csc.IsHomeCsc),
            ModelCompatibilityConfirmed = acknowledged,
            NandEraseDisabled = !plan.Options.NandErase,
            RePartitionDisabled = !plan.Options.RePartition,
            PitWriteDisabled = string.IsNullOrWhiteSpace(plan.Package.PitFilePath),
            UserDataDisabled = plan.Package.GetFile(SamsungFirmwareSlot.USERDATA) is null,
            RiskLevelAccepted = acknowledged && plan.RiskLevel != SamsungFlashRiskLevel.Critical
        };
    }

    public SamsungFlashConfirmationSnapshot BuildSnapshot(SamsungDetectedDevice? device, SamsungFlashPlan plan, SamsungFlashSafetyChecklist checklist, string? modelCode)
    {
        return new SamsungFlashConfirmationSnapshot
        {
            OperationId = Guid.NewGuid().ToString("N"),
            Checklist = checklist,
            ModelCode = modelCode?.Trim() ?? string.Empty,
            DevicePnpId = device?.PnpDeviceId ?? string.Empty,
            RiskLevel = plan.RiskLevel,
            SelectedFiles = plan.Package.Files.Values.Select(x => $"{x.Slot}: {x.FileName}").ToList(),
            CreatedAt = DateTime.Now
        };
    }
}
