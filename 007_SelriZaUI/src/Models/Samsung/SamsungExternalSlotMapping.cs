namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalSlotMapping
{
    public SamsungFirmwareSlot Slot { get; set; }
    public string SlotName { get; set; } = string.Empty;
    public string ArgumentName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public bool IsHomeCsc { get; set; }
    public bool IsSupportedInCurrentScope { get; set; }
    public string Message { get; set; } = string.Empty;
}
