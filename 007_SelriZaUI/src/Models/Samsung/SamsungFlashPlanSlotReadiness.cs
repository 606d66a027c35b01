namespace SelriZa.UI.Models.Samsung;

/// <summary>What is known about a plan slot's archive before flashing.</summary>
public class SamsungFlashPlanSlotReadiness
{
    public SamsungFirmwareArchiveAnalysis? Analysis { get; set; }
}
