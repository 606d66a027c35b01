namespace SelriZa.UI.Models.Mtk;

public class MtkLoaderCandidate
{
    public List<string> BlockingReasons { get; set; } = new();
    public MtkAuthorizedLoaderManifestEntry? ManifestEntry { get; set; }
    public MtkDaLoaderMatchType MatchType { get; set; } = new();
    public MtkDaLoaderProfile? Profile { get; set; }
    public List<string> Reasons { get; set; } = new();
    public int Score { get; set; }
    public MtkLoaderSourceType SourceType { get; set; }
    public MtkLoaderTrustStatus TrustStatus { get; set; }
    public string Warnings { get; set; } = string.Empty;
}
