namespace SelriZa.UI.Models.Samsung;

public class SamsungExternalTemplateTestResult
{
    public string Name { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string ExpectedOutcome { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
