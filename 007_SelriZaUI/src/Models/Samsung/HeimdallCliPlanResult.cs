namespace SelriZa.UI.Models.Samsung;

/// <summary>A heimdall flash plan preview: detect, PIT mapping, the flash arguments, and staging once done.</summary>
public class HeimdallCliPlanResult
{
    public bool DetectOk { get; set; }
    public string RawOutput { get; set; } = string.Empty;
    public HeimdallPartitionMappingResult Mapping { get; set; } = new();
    public List<string> FlashPlanArguments { get; set; } = new();
    public HeimdallStagingResult? StagingResult { get; set; }
    public string VersionOk { get; set; } = string.Empty;
    public string HeimdallPath { get; set; } = string.Empty;
    public string VersionOutput { get; set; } = string.Empty;
    public string VersionExitCode { get; set; } = string.Empty;
    public string DetectOutput { get; set; } = string.Empty;
    public string DetectExitCode { get; set; } = string.Empty;
    public string PitSizeBytes { get; set; } = string.Empty;
    public string PrintPitExitCode { get; set; } = string.Empty;
    public string PrintPitOk { get; set; } = string.Empty;
    public string PitPath { get; set; } = string.Empty;
    public string RequiresResumeAfterPitDownload { get; set; } = string.Empty;
    public string SupportsResumeArgument { get; set; } = string.Empty;
    public string PitDownloadedFromDevice { get; set; } = string.Empty;
    public string FlashPlanCreated { get; set; } = string.Empty;
    public string IsBlocked { get; set; } = string.Empty;
    public string BlockedReason { get; set; } = string.Empty;
}
