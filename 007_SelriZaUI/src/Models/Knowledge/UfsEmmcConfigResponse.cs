namespace SelriZa.UI.Models.Knowledge;

public class UfsEmmcConfigResponse
{
    public Guid Id { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public string StorageType { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Codename { get; set; } = string.Empty;
    public string StorageVersion { get; set; } = string.Empty;
    public string SourceTool { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
