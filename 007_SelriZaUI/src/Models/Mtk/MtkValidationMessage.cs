namespace SelriZa.UI.Models.Mtk;

public class MtkValidationMessage
{
    public string Code { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
