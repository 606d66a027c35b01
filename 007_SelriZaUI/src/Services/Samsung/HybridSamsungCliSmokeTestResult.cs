namespace SelriZa.UI.Services.Samsung;

public class HybridSamsungCliSmokeTestResult
{
    public string ContractStatus { get; set; } = "NotRun";
    public bool JsonLinesOk { get; set; }
    public string LastResultCode { get; set; } = string.Empty;
    public int? LastExitCode { get; set; }
    public string SmokeTestSummary { get; set; } = string.Empty;
    public string LowLevelWriteProvider { get; set; } = "NotConfigured";
    public string Message { get; set; } = string.Empty;
}
