namespace SelriZa.UI.Models.Samsung;

/// <summary>One partition of the phone's PIT as printed by heimdall print-pit.</summary>
public class HeimdallPitEntry
{
    public int Identifier { get; set; }
    public string PartitionName { get; set; } = string.Empty;
    public string FlashFileName { get; set; } = string.Empty;
    public string EntryIndex { get; set; } = string.Empty;
}
