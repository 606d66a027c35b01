namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootPartitionPolicy
{
    public bool CanSkipIfDenied { get; set; }
    public bool CanSkipIfMissing { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool DefaultSelected { get; set; }
    public bool IsCritical { get; set; }
    public bool IsOptional { get; set; }
    public string PartitionName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = string.Empty;
    public bool StopOnFailure { get; set; }
}
