namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashExecutionRequest
{
    public SamsungFlashPlan FlashPlan { get; set; } = new();
    public IReadOnlyList<SamsungFlashCommand> Commands { get; set; } = [];
    public SamsungRealFlashGate? RealFlashGate { get; set; }
    public SamsungExternalCommandPreview? ExternalCommandPreview { get; set; }
    public SamsungRealFlashMode RealFlashMode { get; set; }
    public SamsungExternalEngineOptions? ExternalEngineOptions { get; set; }
    public SamsungDetectedDevice SelectedDevice { get; set; } = new();
    public SamsungFlashEngineType EngineType { get; set; } = new();
    public SamsungFlashConfirmationSnapshot ConfirmationSnapshot { get; set; } = new();
    public DateTime CreatedAt { get; set; }
}
