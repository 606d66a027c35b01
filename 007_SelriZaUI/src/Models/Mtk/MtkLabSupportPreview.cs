namespace SelriZa.UI.Models.Mtk;

public class MtkLabSupportPreview
{
    public MtkSupportTier HighestRecommendedTier { get; set; } = new();
    public List<MtkKnownIssue> KnownIssues { get; set; } = new();
    public MtkLabRecommendation? LastFinalRecommendation { get; set; }
    public MtkLinkedLabSummary? LastLabResult { get; set; }
    public List<MtkLinkedLabSummary> LinkedSessions { get; set; } = new();
    public List<MtkLabRequirementGap> RequirementGaps { get; set; } = new();
    public List<string> RiskWarnings { get; set; } = new();
}
