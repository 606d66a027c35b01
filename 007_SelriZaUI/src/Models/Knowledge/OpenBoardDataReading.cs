namespace SelriZa.UI.Models.Knowledge;

public class OpenBoardDataReading
{
    public bool HasConflict { get; set; }
    public BoardMeasurementKind Kind { get; set; }
    public string ValueText { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
}
