namespace SelriZa.UI.Models.Mtk;

public class MtkLabVerificationStep
{
    public bool Blocking { get; set; }
    public string Message { get; set; } = string.Empty;
    public int Order { get; set; }
    public MtkLabStepStatus Status { get; set; } = new();
    public string StepName { get; set; } = string.Empty;
}
