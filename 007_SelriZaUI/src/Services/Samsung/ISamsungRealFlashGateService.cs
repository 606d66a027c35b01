using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungRealFlashGateService, the program's implementation.</summary>
public interface ISamsungRealFlashGateService
{
    SamsungRealFlashGate Validate( bool licensedAccessGranted, bool realFlashModeEnabled, int detectedDeviceCount, SamsungDetectedDevice? selectedDevice, SamsungFlashPlan plan, SamsungExternalCommandPreview? preview, SamsungFlashConfirmationSnapshot? snapshot, SamsungExternalEngineOptions options, SamsungEngineDeviceCheckResult? engineDetectResult, SamsungEngineDeviceCheckResult? engineHandshakeResult, SamsungEngineDeviceCheckResult? writePipelineDryRunResult, string modelCode, string confirmationText);
}
