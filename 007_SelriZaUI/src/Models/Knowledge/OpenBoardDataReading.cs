namespace SelriZa.UI.Models.Knowledge;

/// <summary>One reference measurement of a board net under one condition.</summary>
public class OpenBoardDataReading
{
    public string NetName { get; set; } = string.Empty;
    public BoardMeasurementKind Kind { get; set; }
    public string ValueText { get; set; } = string.Empty;
    public string Condition { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public bool HasConflict { get; set; }
}
