namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashExecutionRequest
{
    public SamsungFlashPlan FlashPlan { get; set; } = new();
    public List<SamsungFlashCommand> Commands { get; set; } = new();
    public SamsungRealFlashGate? RealFlashGate { get; set; }
    public SamsungExternalCommandPreview? ExternalCommandPreview { get; set; }
    public SamsungRealFlashMode RealFlashMode { get; set; }
    public SamsungExternalEngineOptions? ExternalEngineOptions { get; set; }
    public string SelectedDevice { get; set; } = string.Empty;
    public string EngineType { get; set; } = string.Empty;
    public string ConfirmationSnapshot { get; set; } = string.Empty;
    public string CreatedAt { get; set; } = string.Empty;
}
