namespace SelriZa.UI.Models.Mtk;

public enum MtkSupportMatchType
{
    None
}
