namespace SelriZa.Core.Enums;

public enum StorageIdentityRiskLevel
{
    Unknown,
    None,
    Low,
    Medium,
    High,
    Critical
}
