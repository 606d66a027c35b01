namespace SelriZa.UI.Models.Knowledge;

public enum KnowledgeSolutionFeedbackResult
{
    NotSolved,
    PartiallySolved,
    Solved
}
