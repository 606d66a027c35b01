namespace SelriZa.Apple.Models;

public class ApplePanicTriageItem
{
    public string AnalysisStatus { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int ConfidenceScore { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public string LocalPath { get; set; } = string.Empty;
    public DateTime? LogDate { get; set; }
    public ApplePanicParseResult? ParseResult { get; set; }
    public string ShortFileName { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string TimestampText { get; set; } = string.Empty;

    public string SummaryPreview => Summary.Length > 80 ? Summary[..77] + "..." : Summary;
}
