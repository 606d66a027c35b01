namespace SelriZa.UI.Updates;

public class UpdateDownloadResult
{
    public bool Success { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}
