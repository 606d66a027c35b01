namespace SelriZa.UI.Models.Mtk;

public class MtkKnownIssue
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool BlocksOperation { get; set; }
    public MtkOperationType? Operation { get; set; }
    public string IssueCode { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
}
