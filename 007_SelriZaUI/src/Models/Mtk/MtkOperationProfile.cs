namespace SelriZa.UI.Models.Mtk;

public class MtkOperationProfile
{
    public MtkRiskLevel DefaultRiskLevel { get; set; } = new();
    public MtkOperationType OperationType { get; set; }
    public List<string> RequiredSafetyCheckIds { get; set; } = new();
}
