namespace SelriZa.UI.Models.Knowledge;

public class KnowledgeHealthCheckResult
{
    public bool Success { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
