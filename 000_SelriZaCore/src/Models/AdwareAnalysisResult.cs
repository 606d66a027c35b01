namespace SelriZa.Core.Models;

public class AdwareAnalysisResult
{
    public bool IsAdwareSuspected { get; set; }
    public List<string> AdwareReason { get; set; } = new();
}
