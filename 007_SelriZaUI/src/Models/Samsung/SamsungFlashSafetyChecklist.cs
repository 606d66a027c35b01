/*
 * Collects the operator's pre-flash safety acknowledgements as plain flags and reduces them to one
 * answer in IsComplete.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungFlashSafetyChecklist
{
    public bool DeviceDetectedInDownloadMode { get; set; }
    public bool BatteryWarningRead { get; set; }
    public bool UsbCableWarningRead { get; set; }
    public bool OfficialStockFirmwareSelected { get; set; }
    public bool ApFilePresent { get; set; }
    public bool WritableSlotPresent { get; set; }
    public bool Md5ArchiveResultAccepted { get; set; }
    public bool CscModeAcknowledged { get; set; }
    public bool ModelCompatibilityConfirmed { get; set; }
    public bool NandEraseDisabled { get; set; }
    public bool RePartitionDisabled { get; set; }
    public bool PitWriteDisabled { get; set; }
    public bool UserDataDisabled { get; set; }
    public bool RiskLevelAccepted { get; set; }

    /// <summary>
    /// True only when all fourteen flags are true; each starts false, so a new checklist is
    /// incomplete, and a flag added to the class counts only once it is also added to this
    /// expression.
    /// </summary>
    public bool IsComplete =>
        DeviceDetectedInDownloadMode &&
        BatteryWarningRead &&
        UsbCableWarningRead &&
        OfficialStockFirmwareSelected &&
        ApFilePresent &&
        WritableSlotPresent &&
        Md5ArchiveResultAccepted &&
        CscModeAcknowledged &&
        ModelCompatibilityConfirmed &&
        NandEraseDisabled &&
        RePartitionDisabled &&
        PitWriteDisabled &&
        UserDataDisabled &&
        RiskLevelAccepted;
}
