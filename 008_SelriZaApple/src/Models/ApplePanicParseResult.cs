namespace SelriZa.Apple.Models;

public class ApplePanicParseResult
{
    public ApplePanicAnalysisResult? Analysis { get; set; }
    public string FileName { get; set; } = string.Empty;
    public bool HasInputError => !string.IsNullOrWhiteSpace(InputError);
    public string? IncidentId { get; set; }
    public string InputError { get; set; } = string.Empty;
    public bool IsImageDerived { get; set; }
    public string? PanicString { get; set; }
    public string? PanicType { get; set; }
    public string? ProductModel { get; set; }
    public string RawText { get; set; } = string.Empty;
    public ApplePanicReportResult? Report { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
}
