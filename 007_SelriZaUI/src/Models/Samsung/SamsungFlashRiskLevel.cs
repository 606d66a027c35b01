namespace SelriZa.UI.Models.Samsung;

public enum SamsungFlashRiskLevel
{
    Low,
    Medium,
    High,
    Critical
}
