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
}
