namespace SelriZa.Apple.Models;

public class ApplePanicKeywordMappingResult
{
    public string Component { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string Keyword { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string SourceLine { get; set; } = string.Empty;
}
