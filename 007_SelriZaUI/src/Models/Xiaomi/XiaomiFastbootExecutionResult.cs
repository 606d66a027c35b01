namespace SelriZa.UI.Models.Xiaomi;

public class XiaomiFastbootExecutionResult
{
    public string AntiGate { get; set; } = string.Empty;
    public string AntiRollback { get; set; } = string.Empty;
    public string BootloaderGate { get; set; } = string.Empty;
    public string BootloaderState { get; set; } = string.Empty;
    public bool BootloaderWillRemainUnlocked { get; set; }
    public string ChipsetGuess { get; set; } = string.Empty;
    public List<XiaomiFastbootCommandResult> Commands { get; set; } = new();
    public string CurrentSlot { get; set; } = string.Empty;
    public string DeviceSerial { get; set; } = string.Empty;
    public DateTime EndedAt { get; set; }
    public bool FactoryServiceGatePass { get; set; }
    public bool FactoryServiceModeEnabled { get; set; }
    public int FailedCount { get; set; }
    public XiaomiFastbootFailureCode FailureCode { get; set; }
    public string FailureMessage { get; set; } = string.Empty;
    public string FastbootPath { get; set; } = string.Empty;
    public string FirmwareFolder { get; set; } = string.Empty;
    public string FlashAllBatPath { get; set; } = string.Empty;
    public string LastSuccessfulCommand { get; set; } = string.Empty;
    public string LastSuccessfulPartition { get; set; } = string.Empty;
    public bool LockCommandsBlocked { get; set; }
    public bool LockedFastbootWriteAllowedUnknown { get; set; }
    public bool LockedFastbootWriteDenied { get; set; }
    public int MissingCriticalImageCount { get; set; }
    public bool NoBootloaderLockCommand { get; set; }
    public bool NoConfirmedWriteStarted { get; set; }
    public string OperationId { get; set; } = string.Empty;
    public int ParsedCommandCount { get; set; }
    public string Product { get; set; } = string.Empty;
    public string ProductGate { get; set; } = string.Empty;
    public string RawOutputSummary { get; set; } = string.Empty;
    public string RecoveryGuide { get; set; } = string.Empty;
    public int SelectedCommandCount { get; set; }
    public int SkippedByPolicyCount { get; set; }
    public string SlotCount { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public bool Success { get; set; }
    public int SuccessCount { get; set; }
}
