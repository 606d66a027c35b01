/*
 * Enumerations shared by the Android read and hardware test code: ADB read outcomes, log transfer
 * stages, general read status, AI provider choice, test category, delivery risk, per-finding risk
 * level and per-test status.
 */
namespace SelriZa.Android.Models;

public enum HardwareTestAdbReadState
{
    Success,
    FileNotFound,
    Unauthorized,
    DeviceOffline,
    NoDevice,
    Timeout,
    PermissionDenied,
    UnknownError
}

public enum HardwareTestLogTransferState
{
    NotStarted,
    WaitingForDevice,
    HelperStarted,
    ReadingRemoteLog,
    ReadingRemoteStatus,
    ReadingRemoteSummary,
    ReadingLogcatFallback,
    SavingRawLog,
    ValidatingLog,
    Completed,
    CompletedWithWarnings,
    Partial,
    Failed,
    Cancelled
}

public enum AndroidReadStatus
{
    Read,
    Unavailable,
    Denied,
    Timeout,
    Cancelled,
    Failed
}

public enum HardwareTestAiProviderType
{
    OfflineTemplate,
    ExternalApiDisabled,
    LocalModelDisabled
}

public enum HardwareTestCategory
{
    AudioMicrophone,
    SpeakerAudio,
    DisplayTouch,
    WifiBluetooth,
    CellularRf,
    GpsGnss,
    NfcUwb,
    Sensors,
    BatteryUsb,
    CpuRamStorage,
    Biometrics,
    GeneralDevice,
    Unknown
}

/// <summary>
/// Declared from Low (0) up to Critical (3), so a larger numeric value means more delivery risk.
/// </summary>
public enum HardwareTestDeliveryRisk
{
    Low,
    Medium,
    High,
    Critical
}

/// <summary>
/// Declared in the opposite order from HardwareTestDeliveryRisk: Critical is 0, so a lower value
/// here is more severe and numeric comparisons run the other way.
/// </summary>
public enum HardwareTestRiskLevel
{
    Critical,
    High,
    Medium,
    Low,
    Info,
    TestEnvironment,
    OsRestricted
}

public enum HardwareTestStatus
{
    Pass,
    Fail,
    Skipped,
    PermissionMissing,
    RestrictedByOs,
    NotSupported,
    EnvironmentRequired,
    ManualRequired,
    Timeout,
    CapabilityOnly,
    Warning,
    Info,
    Unknown
}
