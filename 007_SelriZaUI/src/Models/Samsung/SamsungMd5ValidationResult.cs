/*
 * Holds one MD5 check of a firmware archive; IsValid starts false just as WasChecked does, so read
 * IsValid together with WasChecked.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungMd5ValidationResult
{
    public bool IsTarMd5 { get; set; }
    public bool WasChecked { get; set; }
    public bool IsValid { get; set; }
    public string ExpectedHash { get; set; } = string.Empty;
    public string ActualHash { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
