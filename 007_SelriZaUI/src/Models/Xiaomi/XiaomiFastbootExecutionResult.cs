namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootExecutionResult
{
    public string AntiGate { get; set; } = string.Empty;
    public string AntiRollback { get; set; } = string.Empty;
    public string BootloaderGate { get; set; } = string.Empty;
    public string BootloaderState { get; set; } = string.Empty;
    public bool BootloaderWillRemainUnlocked { get; set; }
    public string ChipsetGuess { get; set; } = string.Empty;
    public List<string> Commands { get; set; } = new();
    public string CurrentSlot { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public DateTime? EndedAt { get; set; }
    public bool FactoryServiceGatePass { get; set; }
    public bool FactoryServiceModeEnabled { get; set; }
    public int FailedCount { get; set; }
    public string FailureCode { get; set; } = string.Empty;
    public string FailureMessage { get; set; } = string.Empty;
    public string FastbootPath { get; set; } = string.Empty;
    public string FirmwareFolder { get; set; } = string.Empty;
    public string FlashAllBatPath { get; set; } = string.Empty;
    public string LastSuccessfulCommand { get; set; } = string.Empty;
    public string LastSuccessfulPartition { get; set; } = string.Empty;
    public string LockCommandsBlocked { get; set; } = string.Empty;
    public string LockedFastbootWriteAllowedUnknown { get; set; } = string.Empty;
    public string LockedFastbootWriteDenied { get; set; } = string.Empty;
    public int MissingCriticalImageCount { get; set; }
    public string NoBootloaderLockCommand { get; set; } = string.Empty;
    public string NoConfirmedWriteStarted { get; set; } = string.Empty;
    public string OperationId { get; set; } = string.Empty;
    public int ParsedCommandCount { get; set; }
    public string Product { get; set; } = string.Empty;
    public string ProductGate { get; set; } = string.Empty;
    public string RawOutputSummary { get; set; } = string.Empty;
    public string RecoveryGuide { get; set; } = string.Empty;
    public bool SelectedCommandCount { get; set; }
    public bool SkippedByPolicyCount { get; set; }
    public int SlotCount { get; set; }
    public DateTime? StartedAt { get; set; }
    public bool Success { get; set; }
    public bool SuccessCount { get; set; }
}
