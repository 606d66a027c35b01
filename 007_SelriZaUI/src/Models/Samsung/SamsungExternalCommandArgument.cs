namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalCommandArgument
{
    public int Order { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public SamsungFirmwareSlot Slot { get; set; }
    public bool IsRequired { get; set; }
    public bool IsFilePath { get; set; }
}
