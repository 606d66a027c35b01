namespace SelriZa.UI.Models.Mtk;

public enum MtkLabStepStatus
{
    Blocked,
    Error,
    Failed,
    Passed,
    Skipped,
    Warning
}
