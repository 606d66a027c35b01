namespace SelriZa.Apple.Models;

public class AppleHardwareAnalysisReport
{
    public string ActiveProvider { get; set; } = string.Empty;
    public AppleConnectionDiagnosticResult ConnectionDiagnostic { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public AppleCustomerReportResult CustomerReport { get; set; } = new();
    public AppleDeviceInfoResult DeviceInfo { get; set; } = new();
    public AppleDiagnosticsRawResult DiagnosticsData { get; set; } = new();
    public AppleFaceIdLiveTestResult FaceIdLiveTest { get; set; } = new();
    public AppleModelLookupResult ModelLookup { get; set; } = new();
    public AppleNandDetailsResult NandDetails { get; set; } = new();
    public List<string> OnlineRequiredItems { get; set; } = new();
    public string OverallStatus { get; set; } = string.Empty;
    public AppleHardwarePreAnalysisResult PreAnalysis { get; set; } = new();
    public List<AppleProviderReadResult> ProviderResults { get; set; } = new();
    public Dictionary<string, object> RawDiagnostics { get; set; } = new();
    public string ReportId { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public AppleTechnicalReportResult TechnicalReport { get; set; } = new();
    public AppleToolAvailabilityResult ToolAvailability { get; set; } = new();
    public List<AppleVerificationItemResult> VerificationItems { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
