namespace SelriZa.UI.Models.Mtk;

public class MtkOperationLogEntry
{
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Step { get; set; } = string.Empty;
}
