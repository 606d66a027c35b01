namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeSolutionFeedbackRequest
{
    public string Result { get; set; } = string.Empty;
}
