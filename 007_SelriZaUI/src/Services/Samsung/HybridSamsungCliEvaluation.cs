namespace SelriZa.UI.Services.Samsung;

/// <summary>How the hybrid CLI engine would carry a flash, as read from the resolved engine.</summary>
public class HybridSamsungCliEvaluation
{
    public string ProviderType { get; set; } = "Hybrid CLI";
    public string TransportMode { get; set; } = string.Empty;
    public string NativeTransportDecision { get; set; } = "NO-GO";
    public string LowLevelWriteProvider { get; set; } = "NotConfigured";
    public string SelectedWriteProvider { get; set; } = "Hybrid CLI";
    public string ContractStatus { get; set; } = "NotRun";
    public bool JsonLinesOk { get; set; }
}
