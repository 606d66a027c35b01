namespace SelriZa.UI.Models.Mtk;

public class MtkUnlockCommand
{
    public string Action { get; set; } = string.Empty;
    public bool Blocking { get; set; }
    public string Message { get; set; } = string.Empty;
    public int Order { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Requirement { get; set; } = string.Empty;
    public bool RequiresExternalEngine { get; set; }
    public MtkRiskLevel RiskLevel { get; set; } = new();
    public MtkPlanStepStatus Status { get; set; } = new();
    public string Step { get; set; } = string.Empty;
}
