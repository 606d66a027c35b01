namespace SelriZa.UI.Models.Knowledge;

public class UfsEmmcConfigResponse
{
    public Guid Id { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
}
