namespace SelriZa.UI.Models.Samsung;

/// <summary>One pre-flight check of an external engine run.</summary>
public class SamsungExternalPreflightCheck
{
    public string Name { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public bool Blocking { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
