namespace SelriZa.Core.Models;

public class AdbWifiOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Output { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
}
