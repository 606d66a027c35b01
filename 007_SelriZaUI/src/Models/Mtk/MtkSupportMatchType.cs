namespace SelriZa.UI.Models.Mtk;

public enum MtkSupportMatchType
{
    None,
    Chipset,
    VidPid,
    Codename,
    Model,
    Product
}
