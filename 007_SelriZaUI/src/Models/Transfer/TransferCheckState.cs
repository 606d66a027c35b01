namespace SelriZa.UI.Models.Transfer;

public enum TransferCheckState
{
    Blocked,
    Ready,
    Warning
}
