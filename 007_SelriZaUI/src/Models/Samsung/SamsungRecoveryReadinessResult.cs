/*
 * Describes how to recover after a failed operation: an error code, a severity text starting at
 * "Info", action items, messages and the checks to make. CanRetry and IsWriteSafeToRetry are
 * separate flags, both false by default.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungRecoveryReadinessResult
{
    public string ErrorCode { get; set; } = string.Empty;
    public string Severity { get; set; } = "Info";
    public List<SamsungRecoveryActionItem> Actions { get; } = [];
    public string UserMessage { get; set; } = string.Empty;
    public string TechnicianAction { get; set; } = string.Empty;
    public bool CanRetry { get; set; }
    public bool ShouldReconnectDevice { get; set; }
    public bool ShouldRebootDownloadMode { get; set; }
    public bool ShouldCheckCable { get; set; }
    public bool ShouldCheckDriver { get; set; }
    public bool ShouldRecreateFirmwarePlan { get; set; }
    public bool IsWriteSafeToRetry { get; set; }
    public string Notes { get; set; } = string.Empty;
}
