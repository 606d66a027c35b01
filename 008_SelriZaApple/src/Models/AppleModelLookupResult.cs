namespace SelriZa.Apple.Models;

public class AppleModelLookupResult
{
    public string CpuName { get; set; } = string.Empty;
    public string MarketingName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string ProductType { get; set; } = string.Empty;
    public string SupportedBiometricType { get; set; } = string.Empty;
}
