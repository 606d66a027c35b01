namespace SelriZa.UI.Models.Samsung;

public enum SamsungFlashAbortReason
{
    UserCancelled,
    ProcessTimeout,
    ProcessError,
    BlockedByPlan,
    EngineNotConfigured,
    None
}
