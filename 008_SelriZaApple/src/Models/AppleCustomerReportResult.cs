namespace SelriZa.Apple.Models;

public class AppleCustomerReportResult
{
    public DateTime CreatedAt { get; set; }
    public List<string> CustomerFriendlyWarnings { get; set; } = new();
    public string DeviceTitle { get; set; } = string.Empty;
    public string Disclaimer { get; set; } = string.Empty;
    public List<string> MainFindings { get; set; } = new();
    public string OverallStatus { get; set; } = string.Empty;
    public string PlainTextReport { get; set; } = string.Empty;
    public List<string> RecommendedChecks { get; set; } = new();
    public string ReportId { get; set; } = string.Empty;
    public string ShortSummary { get; set; } = string.Empty;
}
