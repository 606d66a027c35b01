namespace SelriZa.UI.Models.Knowledge;

public class OpenBoardDataDocument
{
    public string BoardPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public List<OpenBoardDataReading> Readings { get; set; } = new();
    public int SkippedLines { get; set; }
}
