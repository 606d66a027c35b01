namespace SelriZa.UI.Models.Mtk;

public class MtkOperationEligibilityResult
{
    public bool CanRun { get; set; }
    public List<string> DisabledReasons { get; set; } = new();
    public List<string> MissingRequirements { get; set; } = new();
    public MtkRiskLevel RiskLevel { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
