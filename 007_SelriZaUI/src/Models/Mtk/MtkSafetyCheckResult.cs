namespace SelriZa.UI.Models.Mtk;

public class MtkSafetyCheckResult
{
    public List<MtkSafetyCheck> Checks { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public bool Passed { get; set; }
}
