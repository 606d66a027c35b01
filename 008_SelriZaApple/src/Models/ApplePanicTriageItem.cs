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
    public string ShortFileName => Path.GetFileName(FileName);
    public string Summary { get; set; } = string.Empty;
    public string TimestampText => LogDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";

    public string SummaryPreview => Summary.Length > 80 ? Summary[..77] + "..." : Summary;
}
