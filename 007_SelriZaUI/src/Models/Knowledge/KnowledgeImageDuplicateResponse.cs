namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeImageDuplicateResponse
{
    public string Message { get; set; } = string.Empty;
    public bool IsDuplicate { get; set; }
}
