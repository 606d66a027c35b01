namespace SelriZa.Core.Models;

public class RiskAnalysisResult
{
    public string RiskClass { get; set; } = string.Empty;
    public List<string> Reasons { get; set; } = new();
    public string Confidence { get; set; } = string.Empty;
}
