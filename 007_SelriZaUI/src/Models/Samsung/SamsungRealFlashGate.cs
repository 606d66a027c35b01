/*
 * Records one decision on whether a real flash may run, with seven per-check flags and lists of
 * passed checks, blocked reasons and requirements. IsAllowed is stored, not computed from the
 * flags, and starts false.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungRealFlashGate
{
    public bool IsAllowed { get; set; }
    public bool EngineDetectOk { get; set; }
    public bool EngineHandshakeOk { get; set; }
    public bool ProtocolSessionPreflightOk { get; set; }
    public bool WritePipelineDryRunOk { get; set; }
    public bool EngineValidateOk { get; set; }
    public bool CrossCheckConsistent { get; set; }
    public bool EngineWriteEnabled { get; set; }
    public List<string> PassedChecks { get; } = [];
    public List<string> BlockedReasons { get; } = [];
    public List<string> RequirementSummary { get; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
