namespace SelriZa.UI.Models.Mtk;

public enum MtkPlanStepStatus
{
    Blocked,
    Ready
}
