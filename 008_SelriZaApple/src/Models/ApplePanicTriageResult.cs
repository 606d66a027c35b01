namespace SelriZa.Apple.Models;

public class ApplePanicTriageResult
{
    public int AnalyzedLogCount { get; set; }
    public string CategoryDistributionSummary { get; set; } = string.Empty;
    public int FailedLogCount { get; set; }
    public string HighestConfidenceSummary { get; set; } = string.Empty;
    public List<ApplePanicTriageItem> Items { get; set; } = new();
    public string LatestLogSummary { get; set; } = string.Empty;
    public string RepeatedCategorySummary { get; set; } = string.Empty;
    public string RepeatedPatternSummary { get; set; } = string.Empty;
    public int TotalLogCount { get; set; }
}
