namespace SelriZa.UI.Models.Knowledge;

public enum KnowledgeSolutionRiskLevel
{
    Dusuk
}
