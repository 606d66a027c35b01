/*
 * Gathers one firmware package with its options, archive analyses, PIT analysis and dry-run
 * outcome. The only logic is in the computed members: IsDryRunSuccessful, and SelectedSlots, which
 * builds a fresh slot list from Package.Files and ArchiveAnalyses on every read.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashPlan
{
    public SamsungFirmwarePackage Package { get; set; } = new();
    public SamsungAdvancedFlashOptions Options { get; set; } = new();
    /// <summary>
    /// SelectedSlots matches entries here by Slot with FirstOrDefault: the first analysis for a
    /// slot wins, later duplicates are ignored, and a slot with none gets a null Analysis.
    /// </summary>
    public List<SamsungFirmwareArchiveAnalysis> ArchiveAnalyses { get; } = [];
    public SamsungPitAnalysisResult? PitAnalysis { get; set; }
    public SamsungFlashRiskLevel RiskLevel { get; set; }
    public List<string> Warnings { get; } = [];
    public List<string> BlockingErrors { get; } = [];
    /// <summary>
    /// Only BlockingErrors count: a plan with three Warnings and zero BlockingErrors still reports
    /// true.
    /// </summary>
    public bool IsDryRunSuccessful => BlockingErrors.Count == 0;
    public string DryRunResult { get; set; } = string.Empty;
    public string VerificationFolder { get; set; } = string.Empty;
    /// <summary>One entry per firmware file in the package, with its archive analysis when there is one.</summary>
    public List<SamsungFlashPlanSlot> SelectedSlots => Package.Files.Values.Select(file => new SamsungFlashPlanSlot
    {
        Slot = file.Slot,
        FileName = file.FileName,
        FullPath = file.FilePath,
        SizeBytes = file.SizeBytes,
        Package = new SamsungLabTestPackageFile { Slot = file.Slot, FileName = file.FileName, FilePath = file.FilePath, SizeBytes = file.SizeBytes, IsHomeCsc = file.IsHomeCsc },
        ReadinessResult = new SamsungFlashPlanSlotReadiness { Analysis = ArchiveAnalyses.FirstOrDefault(analysis => analysis.Slot == file.Slot) }
    }).ToList();
    public string Folder { get; set; } = string.Empty;
    public string SelectedCsc { get; set; } = string.Empty;
    public string SlotSummary { get; set; } = string.Empty;
    /// <summary>
    /// An alias of SelectedSlots, so each read also builds new slot objects; changes made to a
    /// returned list or slot are not kept.
    /// </summary>
    public List<SamsungFlashPlanSlot> SelectedFiles => SelectedSlots;
    public string Model { get; set; } = string.Empty;
    public string Csc { get; set; } = string.Empty;
    public string CscMode { get; set; } = string.Empty;
    public string RegionCode { get; set; } = string.Empty;
}
