namespace SelriZa.UI.Models.Samsung;

public class SamsungEngineDeviceCheckResult
{
    public bool Success { get; set; }
    public List<string> Checks { get; set; } = new();
    public string Code { get; set; } = string.Empty;
}
