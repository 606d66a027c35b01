namespace SelriZa.UI.Models.Mtk;

public class MtkValidationResult
{
    public int ErrorCount { get; set; }
    public bool IsValid { get; set; }
    public List<MtkValidationMessage> Messages { get; set; } = new();
    public int WarningCount { get; set; }
}
