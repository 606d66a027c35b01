namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootProgressEvent
{
    public string ActiveCommand { get; set; } = string.Empty;
    public string ActiveImage { get; set; } = string.Empty;
    public string ActivePartition { get; set; } = string.Empty;
    public string ActiveStatus { get; set; } = string.Empty;
    public int CompletedCount { get; set; }
    public int CurrentIndex { get; set; }
    public int FailedCount { get; set; }
    public string LastErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int SkippedCount { get; set; }
    public int SuccessCount { get; set; }
    public int TotalCount { get; set; }
}
