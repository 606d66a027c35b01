namespace SelriZa.UI.Models.Mtk;

public class MtkSafetyCheck
{
    public bool Confirmed { get; set; }
    public string Id { get; set; } = string.Empty;
    public bool Required { get; set; }
    public MtkRiskLevel RiskLevel { get; set; } = new();
    public string Text { get; set; } = string.Empty;
}
