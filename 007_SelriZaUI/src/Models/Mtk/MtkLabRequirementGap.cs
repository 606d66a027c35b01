namespace SelriZa.UI.Models.Mtk;

public class MtkLabRequirementGap
{
    public bool Blocking { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Requirement { get; set; } = string.Empty;
}
