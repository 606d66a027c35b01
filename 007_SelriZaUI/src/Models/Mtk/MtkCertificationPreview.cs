namespace SelriZa.UI.Models.Mtk;

public class MtkCertificationPreview
{
    public bool CanPromote { get; set; }
    public List<string> CannotPromoteReasons { get; set; } = new();
    public MtkCertificationStatus CurrentCertificationStatus { get; set; } = new();
    public MtkSupportTier CurrentSupportTier { get; set; } = new();
    public string LinkedLabReportPath { get; set; } = string.Empty;
    public List<string> RequiredNextSteps { get; set; } = new();
    public MtkCertificationStatus SuggestedCertificationStatus { get; set; } = new();
    public MtkSupportTier SuggestedSupportTier { get; set; } = new();
}
