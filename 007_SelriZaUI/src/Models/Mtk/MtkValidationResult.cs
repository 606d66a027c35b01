namespace SelriZa.UI.Models.Mtk;

public class MtkValidationResult
{
    public int ErrorCount => Messages.Count(x => x.Level == "Error");
    public bool IsValid => ErrorCount == 0;
    public List<MtkValidationMessage> Messages { get; set; } = new();
    public int WarningCount => Messages.Count(x => x.Level == "Warning");
}
