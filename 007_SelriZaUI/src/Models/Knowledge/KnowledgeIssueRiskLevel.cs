namespace SelriZa.UI.Models.Knowledge;

/// <summary>By the numbers the knowledge window's options and formatters use (Düşük = 0).</summary>
public enum KnowledgeIssueRiskLevel
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}
