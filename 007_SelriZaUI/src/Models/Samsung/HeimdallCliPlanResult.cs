namespace SelriZa.UI.Models.Samsung;

/// <summary>A heimdall flash plan preview: detect, PIT mapping, the flash arguments, and staging once done.</summary>
public class HeimdallCliPlanResult
{
    public bool DetectOk { get; set; }
    public string RawOutput { get; set; } = string.Empty;
    public HeimdallPartitionMappingResult Mapping { get; set; } = new();
    public List<string> FlashPlanArguments { get; set; } = new();
    public HeimdallStagingResult? StagingResult { get; set; }
    public bool VersionOk { get; set; }
    public string HeimdallPath { get; set; } = string.Empty;
    public string VersionOutput { get; set; } = string.Empty;
    public int VersionExitCode { get; set; }
    public string DetectOutput { get; set; } = string.Empty;
    public int DetectExitCode { get; set; }
    public long PitSizeBytes { get; set; }
    public int PrintPitExitCode { get; set; }
    public bool PrintPitOk { get; set; }
    public string PitPath { get; set; } = string.Empty;
    public bool RequiresResumeAfterPitDownload { get; set; }
    public bool SupportsResumeArgument { get; set; }
    public bool PitDownloadedFromDevice { get; set; }
    public bool FlashPlanCreated { get; set; }
    public bool IsBlocked { get; set; }
    public string BlockedReason { get; set; } = string.Empty;
}
