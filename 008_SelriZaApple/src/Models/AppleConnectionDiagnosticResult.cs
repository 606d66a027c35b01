namespace SelriZa.Apple.Models;

public class AppleConnectionDiagnosticResult
{
    public string ActiveProvider { get; set; } = string.Empty;
    public string AppleMobileDeviceServiceStatus { get; set; } = string.Empty;
    public string ConnectionMode { get; set; } = string.Empty;
    public string CrashReportStatus { get; set; } = string.Empty;
    public string DependencyStatus { get; set; } = string.Empty;
    public bool DeviceDetectedByIdeviceId { get; set; }
    public bool DeviceDetectedByWindows { get; set; }
    public string DeviceUdid { get; set; } = string.Empty;
    public string DiagnosticsStatus { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string FailureStage { get; set; } = string.Empty;
    public string IdeviceInfoStatus { get; set; } = string.Empty;
    public string LibimobileDeviceStatus { get; set; } = string.Empty;
    public string LockdownStatus { get; set; } = string.Empty;
    public string OverallMessage { get; set; } = string.Empty;
    public string PyMobileDevice3Status { get; set; } = string.Empty;
    public string PairStatus { get; set; } = string.Empty;
    public List<AppleProviderReadResult> ProviderResults { get; set; } = new();
    public string PyMobileDevice { get; set; } = string.Empty;
    public List<AppleRawCommandResult> RawCommandResults { get; set; } = new();
    public string RequiredToolsStatus { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<string> SuggestedFixes { get; set; } = new();
    public string SyslogStatus { get; set; } = string.Empty;
    public string ToolsDirectory { get; set; } = string.Empty;
    public string TrustStatus { get; set; } = string.Empty;
    public string UsbMuxStatus { get; set; } = string.Empty;
}
