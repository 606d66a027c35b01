namespace SelriZa.Apple.Models;

public class ApplePanicModelPriorityResult
{
    public string AlternativeComponent { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string DetectedModel { get; set; } = string.Empty;
    public string HexCode { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string PreferredComponent { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
