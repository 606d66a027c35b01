namespace SelriZa.UI.Models.Mtk;

public enum MtkLoaderSourceType
{
    Unknown,
    LocalLibrary,
    ManualProfile
}
