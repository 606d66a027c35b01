namespace SelriZa.UI.Models.Knowledge;

public class HealthResponse
{
    public string Service { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
