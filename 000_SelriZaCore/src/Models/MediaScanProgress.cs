namespace SelriZa.Core.Models;

public class MediaScanProgress
{
    public string OperationName { get; set; } = string.Empty;
    public string CurrentPath { get; set; } = string.Empty;
    public int ScannedFolders { get; set; }
    public int FoundFiles { get; set; }
}
