namespace SelriZa.UI.Models.Mtk;

public class MtkUnlockPlan
{
    public string BlockReason { get; set; } = string.Empty;
    public bool CanExecute { get; set; }
    public List<MtkUnlockCommand> Commands { get; set; } = new();
    public bool IsDryRun { get; set; }
    public MtkOperationType OperationType { get; set; } = new();
    public MtkRiskLevel RiskLevel { get; set; } = new();
}
