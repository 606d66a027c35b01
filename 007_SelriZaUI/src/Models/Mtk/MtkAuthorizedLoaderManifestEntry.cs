namespace SelriZa.UI.Models.Mtk;

public class MtkAuthorizedLoaderManifestEntry
{
    public string Brand { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public bool IsEnabled { get; set; }
    public string LicenseNote { get; set; } = string.Empty;
    public string LoaderId { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public bool RequiresAuthorization { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public List<string> SupportedEngineProfiles { get; set; } = new();
    public List<MtkOperationType> SupportedOperations { get; set; } = new();
    public MtkLoaderTrustStatus TrustStatus { get; set; } = new();
    public string Vid { get; set; } = string.Empty;
}
