namespace SelriZa.Apple.Models;

public class AppleHardwarePreAnalysisResult
{
    public AppleBatteryAnalysisResult Battery { get; set; } = new();
    public AppleBiometricCameraAnalysisResult BiometricCamera { get; set; } = new();
    public AppleConnectivityAnalysisResult Connectivity { get; set; } = new();
    public AppleCrashPanicCollectionResult CrashPanicCollection { get; set; } = new();
    public string OverallStatus { get; set; } = string.Empty;
    public ApplePanicHardwareLinkResult PanicHardwareLink { get; set; } = new();
    public AppleStorageAnalysisResult Storage { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
