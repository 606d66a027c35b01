namespace SelriZa.UI.Models.Samsung;

/// <summary>A firmware file of a flash plan as the lab package lists it.</summary>
public class SamsungFlashPlanSlot
{
    public SamsungFirmwareSlot Slot { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsSelected { get; set; } = true;
    public SamsungLabTestPackageFile? Package { get; set; }
    public SamsungFlashPlanSlotReadiness? ReadinessResult { get; set; }
}
