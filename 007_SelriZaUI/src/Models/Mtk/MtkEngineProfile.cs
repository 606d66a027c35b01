namespace SelriZa.UI.Models.Mtk;

public class MtkEngineProfile
{
    public Dictionary<string, string> OperationTemplates { get; set; } = new();
    public string ProfileName { get; set; } = string.Empty;
    public bool RequiresAdmin { get; set; }
    public List<MtkOperationType> SupportedOperations { get; set; } = new();
    public int TimeoutSeconds { get; set; }
}
