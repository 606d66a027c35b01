namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashExecutionResult
{
    public bool IsDryRun { get; set; }
    public DateTime StartedAt { get; set; }
    public bool Success { get; set; }
    public List<string> Errors { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public DateTime? FinishedAt { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<SamsungFlashCommand> ExecutedCommands { get; set; } = new();
    public int? ExitCode { get; set; }
    public SamsungFlashAbortReason AbortReason { get; set; }
    public DateTime? CancelRequestedAt { get; set; }
    public string TimeoutStage { get; set; } = string.Empty;
    public string LastSuccessfulStage { get; set; } = string.Empty;
    public string LastEngineCode { get; set; } = string.Empty;
    public string LastEngineMessage { get; set; } = string.Empty;
    public SamsungRealFlashMode RealFlashMode { get; set; }
    public string StdoutRaw { get; set; } = string.Empty;
    public string StderrRaw { get; set; } = string.Empty;
    public bool NoDataWritten { get; set; }
    public bool NoConfirmedPartitionWrite { get; set; }
    public bool DeviceDisconnected { get; set; }
    public string DriverSuggestion { get; set; } = string.Empty;
    public bool AutoRetry { get; set; }
    public string Model { get; set; } = string.Empty;
    public string Csc { get; set; } = string.Empty;
    public string TimeoutSeconds { get; set; } = string.Empty;
    public string CancelReason { get; set; } = string.Empty;
    public string TraceId { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public string EnginePath { get; set; } = string.Empty;
    public string EnginePathMasked { get; set; } = string.Empty;
    public string FirmwarePath { get; set; } = string.Empty;
    public string ArtifactState { get; set; } = string.Empty;
    public string EngineArgumentsMasked { get; set; } = string.Empty;
    public string LogFilePath { get; set; } = string.Empty;
}
