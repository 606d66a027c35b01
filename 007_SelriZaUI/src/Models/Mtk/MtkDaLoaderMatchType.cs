namespace SelriZa.UI.Models.Mtk;

public enum MtkDaLoaderMatchType
{
    None,
    AllInOne,
    Chipset,
    Codename,
    ExactModel,
    Manual,
    Product,
    VidPid
}
