namespace SelriZa.UI.Models.Samsung;

public class SamsungFirmwareValidationResult
{
    public List<string> Warnings { get; set; } = new();
    public SamsungFirmwarePackage Package { get; set; } = new();
    public List<string> BlockingErrors { get; set; } = new();
}
