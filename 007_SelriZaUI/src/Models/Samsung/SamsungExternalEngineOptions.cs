namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalEngineOptions
{
    public bool? SupportsCommandLineAutomation { get; set; }
    public bool IsGuiOnlyEngine { get; set; }
    public string CapabilityMessage { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public bool CaptureStdout { get; set; }
    public bool CaptureStderr { get; set; }
    public SamsungExternalEngineProfile Profile { get; set; } = new();
    public bool EngineValidateOk { get; set; }
    public int TimeoutSeconds { get; set; }
    public int? LastSmokeTestExitCode { get; set; }
    public bool LastSmokeTestTimedOut { get; set; }
    public string ArgumentsTemplate { get; set; } = string.Empty;
    public bool WriteRawLogToFile { get; set; }
    public string LastValidationMessage { get; set; } = string.Empty;
    public string ResolvedEngineSource { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string CapabilitiesJson { get; set; } = string.Empty;
    public bool SupportsNormalCsc { get; set; }
    public bool SupportsUserData { get; set; }
    public bool SupportsPit { get; set; }
    public bool SupportsRePartition { get; set; }
    public bool SupportsNandErase { get; set; }
    public string PackageType { get; set; } = string.Empty;
    public string PackageIntegrityStatus { get; set; } = string.Empty;
    public bool PublicSafetyCheckPassed { get; set; }
    public bool InternalEngineDetectedInPublicPackage { get; set; }
    public string BuildMode { get; set; } = string.Empty;
    public bool EngineWriteEnabled { get; set; }
    public bool IsInternalLabBuild { get; set; }
    public bool IsPublicBuild { get; set; }
    public bool SupportsRealWrite { get; set; }
    public string RealWriteRequested { get; set; } = string.Empty;
    public bool RealWriteAllowed { get; set; }
    public string WriteMode { get; set; } = string.Empty;
    public string WriteLockReason { get; set; } = string.Empty;
    public bool RequiresLabWriteFlag { get; set; }
    public string EngineValidateMessage { get; set; } = string.Empty;
    public string EngineValidateStdout { get; set; } = string.Empty;
    public string EngineValidateStderr { get; set; } = string.Empty;
    public int? EngineValidateExitCode { get; set; }
    public bool FlashDisabledInPreview { get; set; } = true;
    public string EngineProviderType { get; set; } = string.Empty;
    public string TransportMode { get; set; } = string.Empty;
    public string NativeTransportDecision { get; set; } = string.Empty;
    public string LowLevelWriteProvider { get; set; } = string.Empty;
    public string SelectedWriteProvider { get; set; } = string.Empty;
    public string HybridCliContractStatus { get; set; } = string.Empty;
    public bool HybridCliJsonLinesOk { get; set; }
    public string HybridCliLastResultCode { get; set; } = string.Empty;
    public int? HybridCliLastExitCode { get; set; }
    public string HybridCliSmokeTestResult { get; set; } = string.Empty;
    public string EngineManifestJson { get; set; } = string.Empty;
    public string VerifyReport { get; set; } = string.Empty;

    /// <summary>The engine file exists where the path points.</summary>
    public bool IsConfigured => File.Exists(ExecutablePath);
}
