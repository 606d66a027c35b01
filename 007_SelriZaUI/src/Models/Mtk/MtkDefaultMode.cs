namespace SelriZa.UI.Models.Mtk;

public enum MtkDefaultMode
{
    DryRun
}
