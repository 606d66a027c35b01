namespace SelriZa.Apple.Models;

public class ApplePanicLikelyIssue
{
    public string Component { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public int Score { get; set; }
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    public string DisplayText => $"{Title} [{Severity}, {Score}] - {Component}: {Reason}";
}
