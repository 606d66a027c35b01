namespace SelriZa.UI.Models.Mtk;

public class MtkLabHistoryItem
{
    public int BlockingCount { get; set; }
    public string Chipset { get; set; } = string.Empty;
    public DateTime? CreatedAt { get; set; }
    public string Device { get; set; } = string.Empty;
    public MtkLabRecommendation FinalRecommendation { get; set; } = new();
    public MtkLabVerificationStatus FinalStatus { get; set; } = new();
    public MtkSupportMatchType MatchType { get; set; } = new();
    public string Product { get; set; } = string.Empty;
    public string ReportPath { get; set; } = string.Empty;
    public MtkSupportTier SuggestedTier { get; set; } = new();
}
