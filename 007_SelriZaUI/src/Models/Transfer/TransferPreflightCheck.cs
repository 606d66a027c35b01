namespace SelriZa.UI.Models.Transfer;

public class TransferPreflightCheck
{
    public string Detail { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public TransferCheckState State { get; set; } = new();
}
