namespace SelriZa.Apple.Models;

public class AppleDiagnosticsRawResult
{
    public string CrashReportRawSummary { get; set; } = string.Empty;
    public string DiagnosticsRaw { get; set; } = string.Empty;
    public string IORegistryRaw { get; set; } = string.Empty;
    public Dictionary<string, string> IdeviceInfoDomains { get; set; } = new();
    public string IdeviceInfoRaw { get; set; } = string.Empty;
    public bool IsAvailable { get; set; }
    public string MobileGestaltRaw { get; set; } = string.Empty;
    public List<AppleRawCommandResult> RawCommands { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
