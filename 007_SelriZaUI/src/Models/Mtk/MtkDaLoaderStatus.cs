namespace SelriZa.UI.Models.Mtk;

public enum MtkDaLoaderStatus
{
    Blocked,
    HashMismatch,
    Invalid,
    Missing,
    Ready,
    UnsupportedChipset,
    UnsupportedModel
}
