namespace SelriZa.UI.Models.Mtk;

public enum MtkLabProfileMatchType
{
    None,
    Chipset,
    ExactModel,
    ExactProduct,
    ExactProfile,
    Partial,
    VidPid
}
