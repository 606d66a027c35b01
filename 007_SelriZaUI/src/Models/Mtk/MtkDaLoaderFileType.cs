namespace SelriZa.UI.Models.Mtk;

public enum MtkDaLoaderFileType
{
    Unknown
}
