namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalCommandPreview
{
    public List<SamsungExternalCommandArgument> Arguments { get; set; } = new();
    public SamsungExternalEngineProfile Profile { get; set; } = new();
    public List<string> EscapedArguments { get; set; } = new();
    public string OperationId { get; set; } = string.Empty;
    public string EngineExecutablePath { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public bool IsRunnableInCurrentPhase { get; set; }
    public DateTime CreatedAt { get; set; }
    public string ArgumentsMaskedForDisplay { get; set; } = string.Empty;
    public int RawArgumentCount { get; set; }
    public SamsungExternalPreflightResult PreflightResult { get; set; } = new();
    public SamsungEngineCrossCheckResult? CrossCheckResult { get; set; }
    public bool ReadyForNextPhase { get; set; }
    public bool ReadyForRealFlashCandidate { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<SamsungExternalTemplateTestResult> TemplateTestResults { get; set; } = new();
    public string BlockedReason { get; set; } = string.Empty;
    public List<SamsungExternalSlotMapping> SlotMappings { get; set; } = new();
}
