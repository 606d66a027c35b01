namespace SelriZa.Apple.Models;

public class ApplePanicReportResult
{
    public string DetailedReportText { get; set; } = string.Empty;
    public string NextRecommendedStep { get; set; } = string.Empty;
    public string ServiceSummary { get; set; } = string.Empty;
}
