namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootExecutionRequest
{
    public XiaomiFastbootAnalysisResult Analysis { get; set; } = new();
    public XiaomiFastbootDeviceInfo DeviceInfo { get; set; } = new();
    public bool FactoryServiceModeEnabled { get; set; }
    public string FastbootPath { get; set; } = string.Empty;
    public TimeSpan FastbootdReconnectTimeout { get; set; }
    public string FirmwareFolder { get; set; } = string.Empty;
    public string FlashAllBatPath { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
}
