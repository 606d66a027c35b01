namespace SelriZa.UI.Models.Knowledge;

public enum KnowledgeFeedbackResult
{
    NotSolved,
    PartiallySolved,
    Solved
}
