namespace SelriZa.Apple.Models;

public class AppleCrashPanicCollectionResult
{
    public List<string> CollectedFiles { get; set; } = new();
    public int CrashLogCount { get; set; }
    public string CrashReportDirectory { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> LatestCrashFiles { get; set; } = new();
    public string LatestPanicFile { get; set; } = string.Empty;
    public int PanicLogCount { get; set; }
    public string RawSummary { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
