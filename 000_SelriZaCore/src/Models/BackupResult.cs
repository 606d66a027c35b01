namespace SelriZa.Core.Models;

/// <summary>Outcome of one backup copy; copied + failed + skipped equals TotalFiles.</summary>
public class BackupResult
{
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = string.Empty;
    public int TotalFiles { get; set; }
    public int CopiedFiles { get; set; }
    public int FailedFiles { get; set; }
    public int SkippedFiles { get; set; }
    public string ErrorDetails { get; set; } = string.Empty;
}
