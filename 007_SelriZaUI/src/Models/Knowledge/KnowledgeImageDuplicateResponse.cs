namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeImageDuplicateResponse
{
    public string Message { get; set; } = string.Empty;
    public string IsDuplicate { get; set; } = string.Empty;
}
