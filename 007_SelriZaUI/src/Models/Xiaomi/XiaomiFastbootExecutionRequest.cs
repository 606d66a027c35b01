namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootExecutionRequest
{
    public string Analysis { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public bool FactoryServiceModeEnabled { get; set; }
    public string FastbootPath { get; set; } = string.Empty;
    public string FastbootdReconnectTimeout { get; set; } = string.Empty;
    public string FirmwareFolder { get; set; } = string.Empty;
    public string FlashAllBatPath { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
}
