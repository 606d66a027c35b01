namespace SelriZa.UI.Models.Mtk;

public class MtkLinkedLabSummary
{
    public List<string> BlockingReasons { get; set; } = new();
    public string Chipset { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string DeviceProduct { get; set; } = string.Empty;
    public int EvidenceCount { get; set; }
    public MtkLabRecommendation FinalRecommendation { get; set; } = new();
    public MtkLabVerificationStatus FinalStatus { get; set; } = new();
    public bool HasDryRunPass { get; set; }
    public bool HasProfilePass { get; set; }
    public bool HasReadOnlyPass { get; set; }
    public List<MtkKnownIssue> KnownIssues { get; set; } = new();
    public MtkLabProfileMatchType MatchType { get; set; } = new();
    public List<string> MissingRequirements { get; set; } = new();
    public MtkCertificationStatus RecommendedCertificationStatus { get; set; } = new();
    public MtkSupportTier RecommendedTier { get; set; } = new();
    public string ReportPath { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
