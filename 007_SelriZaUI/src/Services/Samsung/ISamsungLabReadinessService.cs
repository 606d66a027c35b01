using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungLabReadinessService, the program's implementation.</summary>
public interface ISamsungLabReadinessService
{
    SamsungLabReadinessResult Build( SamsungDetectedDevice? device, int detectedDeviceCount, SamsungFlashPlan? plan, SamsungExternalEngineOptions? options, SamsungExternalCommandPreview? preview, SamsungRealFlashGate? gate, SamsungEngineDeviceCheckResult? detect, SamsungEngineDeviceCheckResult? handshake, SamsungEngineDeviceCheckResult? dryRun);
}
