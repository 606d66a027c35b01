namespace SelriZa.UI.Models.Knowledge;

/// <summary>By the numbers the knowledge window's options and formatters use (Çözüldü = 0).</summary>
public enum KnowledgeSolutionResultStatus
{
    Solved = 0,
    PartiallySolved = 1,
    NotSolved = 2,
    Belirsiz = 3
}
