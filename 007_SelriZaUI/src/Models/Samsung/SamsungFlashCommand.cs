namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashCommand
{
    public SamsungFlashCommandType CommandType { get; set; }
    public int Order { get; set; }
    public SamsungFirmwareSlot? Slot { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public long EstimatedSizeBytes { get; set; }
    public bool IsCritical { get; set; }
    public string Description { get; set; } = string.Empty;
}
