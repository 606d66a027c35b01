namespace SelriZa.Core.Models;

/// <summary>Cihazda bulunan tek bir dosya.</summary>
public class FileItemInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Extension { get; set; } = string.Empty;
}
