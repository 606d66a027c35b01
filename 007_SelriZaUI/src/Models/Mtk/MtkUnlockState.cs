namespace SelriZa.UI.Models.Mtk;

public enum MtkUnlockState
{
    Unknown,
    Locked,
    Unlocked
}
