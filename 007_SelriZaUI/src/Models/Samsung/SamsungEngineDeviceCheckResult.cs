namespace SelriZa.UI.Models.Samsung;

public class SamsungEngineDeviceCheckResult
{
    public bool Success { get; set; }
    public List<string> Checks { get; set; } = new();
    public string Code { get; set; } = string.Empty;
    public SamsungFlashAbortReason? AbortReason { get; set; }
    public string LastEngineCode { get; set; } = string.Empty;
    public string RawOutput { get; set; } = string.Empty;
    public string DriverReadiness { get; set; } = string.Empty;
    public string TimeoutProfile { get; set; } = string.Empty;
    public string Stdout { get; set; } = string.Empty;
    public SamsungTransferPlanSummary TransferPlan { get; set; } = new();
    public DateTime? CancelRequestedAt { get; set; }
    public string TimeoutStage { get; set; } = string.Empty;
    public bool DeviceDisconnected { get; set; }
    public string LastSuccessfulStage { get; set; } = string.Empty;
    public string LastEngineMessage { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public int? ExitCode { get; set; }
    public string Stderr { get; set; } = string.Empty;
}
