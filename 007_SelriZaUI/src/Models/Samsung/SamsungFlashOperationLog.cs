/*
 * Records one flash operation as a flat, mutable set of properties: device, selected files, engine
 * resolution and probe results, gate outcomes, transfer and Heimdall plans, raw process output and
 * recovery hints. The class holds no logic, so each property keeps only what is assigned to it and
 * nothing keeps related fields in step, such as the transfer-plan totals and TransferPlanItems.
 * Defaults describe a locked public run: BuildMode and EngineBuildMode start at "public",
 * WriteMode at "disabled-public", NativeTransportDecision at "NO-GO", IsPublicBuild, NoDataWritten
 * and NoConfirmedPartitionWrite at true, and EngineWriteEnabled, RealWriteAllowed and
 * IsWritableInCurrentBuild at false. Every list property is get-only and starts empty, so callers
 * fill it in place rather than replace it.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashOperationLog
{
    /// <summary>
    /// Starts empty and the class generates no identifier, so a log that is never assigned one has
    /// an empty OperationId.
    /// </summary>
    public string OperationId { get; set; } = string.Empty;

    /// <summary>
    /// Taken from the local clock when the log object is constructed, not when the operation
    /// starts, and it is not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public SamsungDetectedDevice? Device { get; set; }

    public List<string> SelectedFiles { get; } = [];

    /// <summary>
    /// An enum property, so until assigned it holds the enum's zero value.
    /// </summary>
    public SamsungFlashRiskLevel RiskLevel { get; set; }

    public string BuildMode { get; set; } = "public";
    /// <summary>
    /// IsLabBuild, IsInternalLabBuild and IsPublicBuild are independent properties; setting one
    /// does not change the others.
    /// </summary>
    public bool IsLabBuild { get; set; }
    public string WriteMode { get; set; } = "disabled-public";
    public string WriteLockReason { get; set; } = string.Empty;
    /// <summary>
    /// Each log gets its own SamsungEngineWriteLock instance from this initializer, so two logs
    /// never share one through the default.
    /// </summary>
    public SamsungEngineWriteLock WriteLock { get; set; } = new();
    public string PackageType { get; set; } = "Unknown";
    public string PackageIntegrityStatus { get; set; } = "Unknown";
    public SamsungFlashConfirmationSnapshot? ConfirmationSnapshot { get; set; }

    public bool TransferPlanCreated { get; set; }
    /// <summary>
    /// Both totals are stored as assigned, not summed from TransferPlanItems, so whoever fills the
    /// list must also set them.
    /// </summary>
    public long TransferPlanTotalEstimatedBytes { get; set; }
    public int TransferPlanTotalEntryCount { get; set; }
    public List<SamsungTransferPlanItem> TransferPlanItems { get; } = [];
    public List<string> TransferPlanStageList { get; } = [];
    public bool IsWritableInCurrentBuild { get; set; }

    public string EngineProviderType { get; set; } = "Hybrid CLI";
    public string HybridCliEnginePath { get; set; } = string.Empty;
    public string HybridCliCapabilities { get; set; } = string.Empty;
    /// <summary>
    /// Starts at "NO-GO" while SelectedWriteProvider and EngineProviderType start at "Hybrid CLI",
    /// so a fresh log already names that provider.
    /// </summary>
    public string NativeTransportDecision { get; set; } = "NO-GO";
    public string SelectedWriteProvider { get; set; } = "Hybrid CLI";
    public string LowLevelWriteProvider { get; set; } = "NotConfigured";
    public string HybridCliContractStatus { get; set; } = "NotConfigured";
    public string HybridCliSmokeTestResult { get; set; } = string.Empty;
    public string HybridCliLastResultCode { get; set; } = string.Empty;

    /// <summary>
    /// The nullable result slots stay null until a step's result is assigned, so null means "not
    /// recorded", not "failed".
    /// </summary>
    public SamsungLabReadinessResult? LabReadinessResult { get; set; }
    public SamsungEngineDeviceCheckResult? EngineDetectResult { get; set; }
    public SamsungEngineDeviceCheckResult? EngineHandshakeResult { get; set; }
    public SamsungEngineDeviceCheckResult? WritePipelineDryRunResult { get; set; }
    public SamsungEngineDeviceCheckResult? EngineSelfTestResult { get; set; }
    public string EngineBuildMode { get; set; } = "public";
    public string EngineCapabilitiesSnapshot { get; set; } = string.Empty;

    public bool EngineWriteEnabled { get; set; }
    public bool RealWriteRequested { get; set; }
    public bool RealWriteAllowed { get; set; }
    public bool HeimdallReady { get; set; }
    public bool HeimdallPitReadOk { get; set; }
    public bool HeimdallFlashPlanCreated { get; set; }
    public bool HeimdallMappingBlocked { get; set; }
    public bool HeimdallStagingOk { get; set; }
    public bool HeimdallDecompressOk { get; set; }
    public bool HeimdallFinalSafetyGateOk { get; set; }

    public string EngineExecutablePath { get; set; } = string.Empty;
    public string ResolvedEngineSource { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public SamsungFlashEngineType EngineType { get; set; }
    public string CapabilitiesJson { get; set; } = string.Empty;
    public string EngineCapabilityMessage { get; set; } = string.Empty;
    public string EngineValidateMessage { get; set; } = string.Empty;
    public string EngineValidateStdout { get; set; } = string.Empty;
    public string EngineValidateStderr { get; set; } = string.Empty;
    /// <summary>
    /// RawExternalArgumentCount is a separate number and is not derived from this list's Count.
    /// </summary>
    public List<string> EscapedExternalArguments { get; } = [];
    public List<SamsungExternalSlotMapping> ExternalSlotMappings { get; } = [];
    public List<SamsungExternalTemplateTestResult> ExternalTemplateTestResults { get; } = [];
    public SamsungExternalCommandPreview? ExternalCommandPreview { get; set; }
    public SamsungExternalEngineOptions? ExternalEngineOptions { get; set; }
    public SamsungExternalEngineProfile? ExternalEngineProfile { get; set; }
    public SamsungExternalPreflightResult? ExternalPreflightResult { get; set; }

    public SamsungEngineCrossCheckResult? EngineCrossCheckResult { get; set; }
    public bool EngineValidateOk { get; set; }
    /// <summary>
    /// Nullable so that "no exit code recorded" (null) stays distinct from a process that exited
    /// with 0.
    /// </summary>
    public int? EngineValidateExitCode { get; set; }
    public bool FlashDisabledInPreview { get; set; }
    public string AutomaticFlashBlockedReason { get; set; } = string.Empty;
    public int RawExternalArgumentCount { get; set; }
    public bool ReadyForRealFlashCandidate { get; set; }
    public SamsungRealFlashMode RealFlashMode { get; set; }
    public SamsungRealFlashGate? RealFlashGate { get; set; }
    public List<string> GateRequirementSummary { get; } = [];
    public List<string> GateBlockedReasons { get; } = [];
    public bool ProtocolSessionPreflightOk { get; set; }
    public bool WritePipelineDryRunOk { get; set; }
    public bool HybridCliJsonLinesOk { get; set; }
    /// <summary>
    /// Null until a lab test package time is recorded; LabTestPackagePath and LabTestPackageHash
    /// start empty alongside it.
    /// </summary>
    public DateTime? LabTestPackageCreatedAt { get; set; }
    public string LabTestPackagePath { get; set; } = string.Empty;
    public string LabTestPackageHash { get; set; } = string.Empty;
    public bool AutoRetry { get; set; }
    /// <summary>
    /// Holds the enum's zero value until an abort reason is assigned.
    /// </summary>
    public SamsungFlashAbortReason AbortReason { get; set; }
    public DateTime? CancelRequestedAt { get; set; }
    public bool DeviceDisconnected { get; set; }
    public bool CanRetry { get; set; }
    public SamsungRecoveryReadinessResult? RecoveryReadinessResult { get; set; }

    public List<SamsungFlashCommand> CommandPlan { get; } = [];

    /// <summary>
    /// Both start true and stay true unless set to false, so a log that never records a write reads
    /// as "nothing written".
    /// </summary>
    public bool NoDataWritten { get; set; } = true;
    public bool NoConfirmedPartitionWrite { get; set; } = true;
    /// <summary>
    /// StdoutRaw and StderrRaw hold the whole output text as assigned; this class puts no size
    /// limit on them.
    /// </summary>
    public string StdoutRaw { get; set; } = string.Empty;
    public string StderrRaw { get; set; } = string.Empty;
    public string ResultMessage { get; set; } = string.Empty;
    public string DriverSuggestion { get; set; } = string.Empty;
    public int? ExitCode { get; set; }
    public string TimeoutStage { get; set; } = string.Empty;
    public string LastSuccessfulStage { get; set; } = string.Empty;
    public string LastEngineCode { get; set; } = string.Empty;
    public string LastEngineMessage { get; set; } = string.Empty;
    public string RecoveryErrorCode { get; set; } = string.Empty;
    public string RecoverySeverity { get; set; } = string.Empty;
    public string RecoveryActionText { get; set; } = string.Empty;
    public string SuggestedTechnicianAction { get; set; } = string.Empty;

    public bool IsInternalLabBuild { get; set; }
    public bool PublicSafetyCheckPassed { get; set; }
    public bool InternalEngineDetectedInPublicPackage { get; set; }

    public List<string> FinalTestChecklist { get; } = [];
    public bool SelfTestPassed { get; set; }
    public int SelfTestFailedCount { get; set; }
    public string SelfTestOutput { get; set; } = string.Empty;
    public string GoNoGoStatus { get; set; } = string.Empty;

    public bool IsPublicBuild { get; set; } = true;
    public bool IsGuiOnlyEngine { get; set; }
    /// <summary>
    /// Three states: null while unknown, otherwise true or false.
    /// </summary>
    public bool? SupportsCommandLineAutomation { get; set; }
    public int? LastSmokeTestExitCode { get; set; }
    public bool LastSmokeTestTimedOut { get; set; }
    public string HeimdallEnginePath { get; set; } = string.Empty;
    public string HeimdallPitPath { get; set; } = string.Empty;
    /// <summary>
    /// The Heimdall lists start empty and are filled in place; FinalHeimdallCommandArguments and
    /// HeimdallFlashPlanArguments are separate lists and neither is built from the other here.
    /// </summary>
    public List<HeimdallPartitionMappingItem> HeimdallPartitionMappings { get; } = [];
    public List<string> HeimdallFlashPlanArguments { get; } = [];
    public string HeimdallStagingPath { get; set; } = string.Empty;
    public List<HeimdallStagedFile> HeimdallStagedFiles { get; } = [];
    public List<string> FinalHeimdallCommandArguments { get; } = [];
}
