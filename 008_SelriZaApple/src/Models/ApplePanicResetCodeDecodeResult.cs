namespace SelriZa.Apple.Models;

public class ApplePanicResetCodeDecodeResult
{
    public string DecimalCode { get; set; } = string.Empty;
    public string HexCode { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
