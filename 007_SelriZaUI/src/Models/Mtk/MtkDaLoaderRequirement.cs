namespace SelriZa.UI.Models.Mtk;

public class MtkDaLoaderRequirement
{
    public bool Blocking { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Requirement { get; set; } = string.Empty;
}
