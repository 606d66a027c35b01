/*
 * Describes one lab test package as a report snapshot: device and engine identity, probe and gate
 * results, selected files, transfer and Heimdall plans, recovery state and output paths. Many
 * properties match SamsungFlashOperationLog's by name and default, but the class copies nothing
 * itself, so each value appears only once assigned. Defaults describe a locked public run:
 * WriteMode "disabled-public", NativeTransportDecision "NO-GO", FlashDisabledCode
 * "FLASH_DISABLED_IN_PREVIEW", and IsPublicBuild, NoDataWritten and NoConfirmedPartitionWrite
 * true.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungLabTestPackage
{
    public string OperationId { get; set; } = string.Empty;
    /// <summary>
    /// Taken from the local clock at construction; CreatedUtc is a separate field that stays at
    /// default(DateTime), which is DateTime.MinValue, until assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public bool EngineWriteEnabled { get; set; }
    public SamsungDetectedDevice? DeviceSnapshot { get; set; }
    /// <summary>
    /// DetectResult and HandshakeResult carry what the operation log names EngineDetectResult and
    /// EngineHandshakeResult, so the two classes cannot be paired by property name here.
    /// </summary>
    public SamsungEngineDeviceCheckResult? DetectResult { get; set; }
    public SamsungEngineDeviceCheckResult? HandshakeResult { get; set; }
    public bool EngineValidateOk { get; set; }
    public string EngineVersion { get; set; } = string.Empty;
    public string EngineCapabilities { get; set; } = string.Empty;
    public SamsungEngineCrossCheckResult? CrossCheckResult { get; set; }
    public bool ProtocolSessionPreflightOk { get; set; }
    public bool WritePipelineDryRunOk { get; set; }
    /// <summary>
    /// Vid and Pid are kept as text, not numbers, and start empty.
    /// </summary>
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    /// <summary>
    /// Get-only and empty at start, so entries are added in place; TotalSizeBytes is not summed
    /// from it.
    /// </summary>
    public List<SamsungLabTestPackageFile> SelectedFiles { get; } = [];
    public SamsungFlashRiskLevel RiskLevel { get; set; }
    public string EngineValidateMessage { get; set; } = string.Empty;
    public string EngineValidateStdout { get; set; } = string.Empty;
    public List<string> GateRequirementSummary { get; } = [];
    public List<string> GateBlockedReasons { get; } = [];
    /// <summary>
    /// Null means no checklist was attached, which differs from an attached checklist whose
    /// IsComplete is false.
    /// </summary>
    public SamsungFlashSafetyChecklist? Checklist { get; set; }
    public bool ModelConfirmationProvided { get; set; }
    public bool FlashConfirmationProvided { get; set; }
    public SamsungEngineDeviceCheckResult? WritePipelineDryRunResult { get; set; }
    public string SelfTestOutput { get; set; } = string.Empty;
    public SamsungEngineDeviceCheckResult? EngineSelfTestResult { get; set; }
    public bool SelfTestPassed { get; set; }
    public int SelfTestFailedCount { get; set; }
    public string GoNoGoStatus { get; set; } = string.Empty;
    public List<SamsungTransferPlanItem> TransferPlanItems { get; } = [];
    public List<string> TransferPlanStageList { get; } = [];
    public bool TransferPlanCreated { get; set; }
    public long TransferPlanTotalEstimatedBytes { get; set; }
    public int TransferPlanTotalEntryCount { get; set; }
    /// <summary>
    /// Starts with a fixed code, unlike ErrorCode, which starts empty.
    /// </summary>
    public string FlashDisabledCode { get; set; } = "FLASH_DISABLED_IN_PREVIEW";
    public string ErrorCode { get; set; } = string.Empty;
    public string TimeoutStage { get; set; } = string.Empty;
    public string LastSuccessfulStage { get; set; } = string.Empty;
    public string LastEngineMessage { get; set; } = string.Empty;
    public string RecoveryErrorCode { get; set; } = string.Empty;
    public string SuggestedTechnicianAction { get; set; } = string.Empty;
    public SamsungFlashAbortReason AbortReason { get; set; }
    public DateTime? CancelRequestedAt { get; set; }
    public bool DeviceDisconnected { get; set; }
    public bool AutoRetry { get; set; }
    /// <summary>
    /// Typed as SamsungRecoveryReadinessResult even though named Summary; the operation log keeps
    /// the same type under RecoveryReadinessResult.
    /// </summary>
    public SamsungRecoveryReadinessResult? RecoveryReadinessSummary { get; set; }
    /// <summary>
    /// Both start true, as in the operation log, and only an explicit false records a write.
    /// </summary>
    public bool NoDataWritten { get; set; } = true;
    public bool NoConfirmedPartitionWrite { get; set; } = true;
    public string DriverSuggestion { get; set; } = string.Empty;
    /// <summary>
    /// A fixed default version for the report layout, kept as text.
    /// </summary>
    public string ReportFormatVersion { get; set; } = "1.0";
    public bool IsInternalLabBuild { get; set; }
    public bool PublicSafetyCheckPassed { get; set; }
    public bool InternalEngineDetectedInPublicPackage { get; set; }

    /// <summary>
    /// IsPublicBuild starts true while IsInternalLabBuild starts false; they are independent
    /// properties and nothing here keeps them opposite.
    /// </summary>
    public bool IsPublicBuild { get; set; } = true;

    public string PackageType { get; set; } = "Unknown";

    public string PackageIntegrityStatus { get; set; } = "Unknown";

    public string EngineBuildMode { get; set; } = "public";

    public string EngineCapabilitiesSnapshot { get; set; } = string.Empty;

    public bool RealWriteRequested { get; set; }

    public bool RealWriteAllowed { get; set; }

    public string BuildMode { get; set; } = "public";

    public string WriteLockReason { get; set; } = string.Empty;

    public string WriteMode { get; set; } = "disabled-public";

    public string EngineProviderType { get; set; } = "Hybrid CLI";

    public string HybridCliEnginePath { get; set; } = string.Empty;

    public string HybridCliCapabilities { get; set; } = string.Empty;

    public string NativeTransportDecision { get; set; } = "NO-GO";

    public string SelectedWriteProvider { get; set; } = "Hybrid CLI";

    public string LowLevelWriteProvider { get; set; } = "NotConfigured";

    public string HybridCliContractStatus { get; set; } = "NotConfigured";

    public string HybridCliSmokeTestResult { get; set; } = string.Empty;

    public string HybridCliLastResultCode { get; set; } = string.Empty;

    public bool HybridCliJsonLinesOk { get; set; }

    public string HeimdallEnginePath { get; set; } = string.Empty;

    public string HeimdallPitPath { get; set; } = string.Empty;

    public bool HeimdallReady { get; set; }

    public bool HeimdallPitReadOk { get; set; }

    public bool HeimdallFlashPlanCreated { get; set; }

    public bool HeimdallMappingBlocked { get; set; }

    public List<HeimdallPartitionMappingItem> HeimdallPartitionMappings { get; } = [];

    public List<string> HeimdallFlashPlanArguments { get; } = [];

    public string HeimdallStagingPath { get; set; } = string.Empty;

    public bool HeimdallStagingOk { get; set; }

    public bool HeimdallDecompressOk { get; set; }

    public bool HeimdallFinalSafetyGateOk { get; set; }

    public List<HeimdallStagedFile> HeimdallStagedFiles { get; } = [];

    public List<string> FinalHeimdallCommandArguments { get; } = [];
    public string PackageFolder { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the other lists in this class, FilePaths has a setter, so callers can replace the
    /// whole list as well as add to it.
    /// </summary>
    public List<string> FilePaths { get; set; } = new();
    public string ExecutiveSummary { get; set; } = string.Empty;
    public string ZipPath { get; set; } = string.Empty;
    /// <summary>
    /// Stored as assigned, not summed from SelectedFiles or FilePaths.
    /// </summary>
    public long TotalSizeBytes { get; set; }
    public bool PackageCreated { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string FirmwarePath { get; set; } = string.Empty;
    public string DetectedModel { get; set; } = string.Empty;
    public string DetectedModelCode { get; set; } = string.Empty;
    public string DetectedSerial { get; set; } = string.Empty;
    public string SelectedCsc { get; set; } = string.Empty;
    public string NativeTransferStatus { get; set; } = string.Empty;
    public string DryRunSummary { get; set; } = string.Empty;
}
