namespace SelriZa.UI.Models.Knowledge;

public class OpenBoardDataReading
{
    public bool HasConflict { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string ValueText { get; set; } = string.Empty;
}
