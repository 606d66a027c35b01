namespace SelriZa.UI.Models.Mtk;

public enum MtkBootMode
{
    Fastboot,
    Unsupported
}
