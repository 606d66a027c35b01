namespace SelriZa.Apple.Models;

public class AppleDevicePanicReadResult
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public List<AppleDevicePanicLogItem> Logs { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    public bool Success { get; set; }
}
