namespace SelriZa.Core.Models;

/// <summary>Bir firmware kaynağının arama sonucundaki tek paket.</summary>
public class FirmwareSearchResult
{
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string AndroidVersion { get; set; } = string.Empty;
    public string RomType { get; set; } = string.Empty;
    public string FileSize { get; set; } = string.Empty;
    public DateTimeOffset? ReleaseDate { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public string MetadataUrl { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
}
