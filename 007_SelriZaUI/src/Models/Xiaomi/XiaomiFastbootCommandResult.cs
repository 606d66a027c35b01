namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootCommandResult
{
    public string Action { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public string FailureCode { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public int Order { get; set; }
    public string Partition { get; set; } = string.Empty;
    public string RawCommand { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public bool Skipped { get; set; }
    public string Status { get; set; } = string.Empty;
    public string StdErr { get; set; } = string.Empty;
    public string StdOut { get; set; } = string.Empty;
    public bool WillRun { get; set; }
    public bool Success { get; set; }
}
