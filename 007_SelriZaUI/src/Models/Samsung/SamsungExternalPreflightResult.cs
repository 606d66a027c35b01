namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalPreflightResult
{
    public SamsungEngineCrossCheckResult CrossCheckResult { get; set; } = new();
    public bool ReadyForNextPhase { get; set; }
    public bool ReadyForRealFlashCandidate { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> BlockedReasons { get; set; } = new();
    public List<SamsungExternalPreflightCheck> Checks { get; set; } = new();
}
