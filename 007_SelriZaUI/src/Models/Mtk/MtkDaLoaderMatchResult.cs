namespace SelriZa.UI.Models.Mtk;

public class MtkDaLoaderMatchResult
{
    public List<string> BlockingReasons { get; set; } = new();
    public List<string> DisabledReasons { get; set; } = new();
    public MtkDaLoaderMatchType MatchType { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public MtkDaLoaderProfile? Profile { get; set; }
    public int Score { get; set; }
    public MtkLoaderSelectionStatus SelectionStatus { get; set; } = new();
    public MtkLoaderSourceType SourceType { get; set; }
    public MtkDaLoaderStatus Status { get; set; } = new();
    public MtkLoaderTrustStatus TrustStatus { get; set; }
    public MtkDaLoaderValidationResult Validation { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
