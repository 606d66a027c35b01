namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionFeedbackRequest
{
    public int Result { get; set; }
}
