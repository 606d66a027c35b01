namespace SelriZa.UI.Models.Mtk;

public class MtkDaLoaderProfile
{
    public DateTime? AddedAt { get; set; }
    public string Brand { get; set; } = string.Empty;
    public string Chipset { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public MtkDaLoaderFileType FileType { get; set; } = new();
    public bool IsEnabled { get; set; }
    public DateTime? LastValidatedAt { get; set; }
    public string LicenseNote { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string ProfileId { get; set; } = string.Empty;
    public bool RequiresAuthorization { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public List<string> SupportedEngineProfiles { get; set; } = new();
    public List<MtkOperationType> SupportedOperations { get; set; } = new();
    public string Vid { get; set; } = string.Empty;
}
