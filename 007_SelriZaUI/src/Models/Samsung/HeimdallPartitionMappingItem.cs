namespace SelriZa.UI.Models.Samsung;

/// <summary>One firmware archive entry and the PIT partition it would be written to.</summary>
public class HeimdallPartitionMappingItem
{
    public int EntryIndex { get; set; }
    public SamsungFirmwareSlot Slot { get; set; }
    public string ArchivePath { get; set; } = string.Empty;
    public string ArchiveEntryName { get; set; } = string.Empty;
    public string PartitionName { get; set; } = string.Empty;
    public int Identifier { get; set; }
    public string FlashFileName { get; set; } = string.Empty;
    public string HeimdallArgumentName { get; set; } = string.Empty;
    public bool IsMapped { get; set; }
    public bool IsBlocked { get; set; }
    public bool IsOmitted { get; set; }
    public string BlockedReason { get; set; } = string.Empty;
}
