namespace SelriZa.Core.Models;

public class RestoreProgressInfo
{
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public int RemainingFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public string CurrentFile { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Percent { get; set; }
    public bool IsCompleted { get; set; }
    public bool Cancelled { get; set; }
}
