namespace SelriZa.Apple.Models;

public class ApplePanicHardwareLinkResult
{
    public List<string> EvidenceLines { get; set; } = new();
    public List<string> MatchedHardwareAreas { get; set; } = new();
    public bool PanicAnalysisAvailable { get; set; }
    public string PanicCategory { get; set; } = string.Empty;
    public int PanicConfidence { get; set; }
    public string RawPanicSummary { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}
