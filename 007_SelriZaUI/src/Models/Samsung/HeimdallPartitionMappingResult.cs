namespace SelriZa.UI.Models.Samsung;

public class HeimdallPartitionMappingResult
{
    public bool Success { get; set; }
    public bool IsBlocked { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<HeimdallPartitionMappingItem> Items { get; set; } = new();
    public List<HeimdallPitEntry> PitEntries { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> BlockedReasons { get; set; } = new();
}
