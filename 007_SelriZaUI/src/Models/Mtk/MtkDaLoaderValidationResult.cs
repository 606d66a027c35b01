namespace SelriZa.UI.Models.Mtk;

public class MtkDaLoaderValidationResult
{
    public string CalculatedSha256 { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public bool IsReady => Status == MtkDaLoaderStatus.Ready;
    public string Message { get; set; } = string.Empty;
    public List<MtkDaLoaderRequirement> Requirements { get; set; } = new();
    public MtkDaLoaderStatus Status { get; set; } = new();
}
