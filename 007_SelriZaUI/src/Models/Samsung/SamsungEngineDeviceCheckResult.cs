namespace SelriZa.UI.Models.Samsung;

public class SamsungEngineDeviceCheckResult
{
    public bool Success { get; set; }
    public List<string> Checks { get; set; } = new();
    public string Code { get; set; } = string.Empty;
    public string AbortReason { get; set; } = string.Empty;
    public string LastEngineCode { get; set; } = string.Empty;
    public string RawOutput { get; set; } = string.Empty;
    public string DriverReadiness { get; set; } = string.Empty;
    public string TimeoutProfile { get; set; } = string.Empty;
    public string Stdout { get; set; } = string.Empty;
    public string TransferPlan { get; set; } = string.Empty;
    public string CancelRequestedAt { get; set; } = string.Empty;
    public string TimeoutStage { get; set; } = string.Empty;
    public string DeviceDisconnected { get; set; } = string.Empty;
    public string LastSuccessfulStage { get; set; } = string.Empty;
    public string LastEngineMessage { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public string ExitCode { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
}
