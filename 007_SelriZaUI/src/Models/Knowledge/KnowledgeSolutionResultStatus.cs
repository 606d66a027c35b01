namespace SelriZa.UI.Models.Knowledge;

public enum KnowledgeSolutionResultStatus
{
    Belirsiz,
    NotSolved,
    PartiallySolved,
    Solved
}
