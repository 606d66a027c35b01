namespace SelriZa.Core.Models;

public class BackupProgressInfo
{
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int CopiedFiles { get; set; }
    public int FailedFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
}
