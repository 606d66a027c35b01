namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashPlan
{
    public SamsungFirmwarePackage Package { get; set; } = new();
    public SamsungAdvancedFlashOptions Options { get; set; } = new();
    public List<SamsungFirmwareArchiveAnalysis> ArchiveAnalyses { get; } = [];
    public SamsungPitAnalysisResult? PitAnalysis { get; set; }
    public SamsungFlashRiskLevel RiskLevel { get; set; }
    public List<string> Warnings { get; } = [];
    public List<string> BlockingErrors { get; } = [];
    /// <summary>
    /// Only BlockingErrors decide this and Warnings never do. An empty error list counts as a
    /// successful dry run.
    /// </summary>
    public bool IsDryRunSuccessful => BlockingErrors.Count == 0;
    public string DryRunResult { get; set; } = string.Empty;
    public string VerificationFolder { get; set; } = string.Empty;
    public string SelectedSlots { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public string SelectedCsc { get; set; } = string.Empty;
    public string SlotSummary { get; set; } = string.Empty;
    public string SelectedFiles { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Csc { get; set; } = string.Empty;
    public string CscMode { get; set; } = string.Empty;
    public string RegionCode { get; set; } = string.Empty;
}
