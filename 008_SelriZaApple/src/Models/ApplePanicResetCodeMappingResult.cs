namespace SelriZa.Apple.Models;

public class ApplePanicResetCodeMappingResult
{
    public string Component { get; set; } = string.Empty;
    public int Confidence { get; set; }
    public string HexCode { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
