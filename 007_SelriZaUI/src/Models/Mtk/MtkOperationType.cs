namespace SelriZa.UI.Models.Mtk;

public enum MtkOperationType
{
    RelockBootloader,
    UnlockBootloader
}
