namespace SelriZa.Apple.Models;

public class ApplePanicPartCandidate
{
    public string Component { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string DetectedModel { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;

    public string DisplayText => $"{Component} (%{Confidence})" + (string.IsNullOrWhiteSpace(Evidence) ? string.Empty : " - " + Evidence);
}
