namespace SelriZa.UI.Models.Mtk;

public class MtkSupportProfile
{
    public string Brand { get; set; } = string.Empty;
    public MtkCertificationStatus CertificationStatus { get; set; } = new();
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string Confidence { get; set; } = string.Empty;
    public string EngineProfileName { get; set; } = string.Empty;
    public List<MtkKnownIssue> KnownIssues { get; set; } = new();
    public string Model { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public MtkRiskLevel RelockRiskLevel { get; set; } = new();
    public string RequiredLoaderProfile { get; set; } = string.Empty;
    public bool RequiresLoaderProfile { get; set; }
    public List<string> Sources { get; set; } = new();
    public MtkSupportStatus SupportStatus { get; set; } = new();
    public MtkSupportTier SupportTier { get; set; } = new();
    public bool SupportsRelock { get; set; }
    public string Vid { get; set; } = string.Empty;
}
