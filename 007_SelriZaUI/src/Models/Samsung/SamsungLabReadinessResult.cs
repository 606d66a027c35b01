/*
 * Holds the outcome of a lab readiness pass: preflight checks, a final checklist and three engine
 * probe results. IsReadyExceptWriteLock is stored as assigned, not computed from Checks.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungLabReadinessResult
{
    public List<SamsungExternalPreflightCheck> Checks { get; } = [];
    public List<string> FinalTestChecklist { get; } = [];
    public bool EngineWriteEnabled { get; set; }
    public SamsungEngineDeviceCheckResult? EngineDetectResult { get; set; }
    public SamsungEngineDeviceCheckResult? EngineHandshakeResult { get; set; }
    public SamsungEngineDeviceCheckResult? WritePipelineDryRunResult { get; set; }
    public bool IsReadyExceptWriteLock { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
