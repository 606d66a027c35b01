namespace SelriZa.Apple.Models;

public class ApplePanicAnalysisResult
{
    public string Category { get; set; } = string.Empty;
    public string ConfidenceLevel { get; set; } = string.Empty;
    public int ConfidenceScore { get; set; }
    public List<string> EvidenceLines { get; set; } = new();
    public List<string> InvolvedComponents { get; set; } = new();
    public List<ApplePanicModelPriorityResult> ModelPriorityMappings { get; set; } = new();
    public List<ApplePanicPartCandidate> PartCandidates { get; set; } = new();
    public List<ApplePanicResetCodeDecodeResult> ResetCodeDecodes { get; set; } = new();
    public List<ApplePanicResetCodeMappingResult> ResetCodeMappings { get; set; } = new();
    public List<ApplePanicSensorArrayMappingResult> SensorArrayMappings { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public List<ApplePanicKeywordMappingResult> KeywordMappings { get; set; } = new();
    public List<ApplePanicLikelyIssue> LikelyIssues { get; set; } = new();
}
