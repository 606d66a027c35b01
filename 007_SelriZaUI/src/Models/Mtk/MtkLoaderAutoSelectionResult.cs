namespace SelriZa.UI.Models.Mtk;

public class MtkLoaderAutoSelectionResult
{
    public List<string> BlockingReasons { get; set; } = new();
    public List<MtkLoaderCandidate> Candidates { get; set; } = new();
    public MtkDaLoaderMatchType MatchType { get; set; } = new();
    public List<string> Reasons { get; set; } = new();
    public int Score { get; set; }
    public MtkDaLoaderProfile? SelectedLoaderProfile { get; set; }
    public MtkLoaderSelectionStatus SelectionStatus { get; set; } = new();
    public MtkLoaderSourceType SourceType { get; set; }
    public MtkLoaderTrustStatus TrustStatus { get; set; }
    public List<string> Warnings { get; set; } = new();
}
