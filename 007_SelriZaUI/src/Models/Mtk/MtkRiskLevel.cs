namespace SelriZa.UI.Models.Mtk;

public enum MtkRiskLevel
{
    Low,
    Medium,
    High,
    Critical,
    Blocked
}
