namespace SelriZa.UI.Models.Mtk;

/// <summary>An operator note added to a lab verification session.</summary>
public class MtkLabNote
{
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string OperatorName { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
