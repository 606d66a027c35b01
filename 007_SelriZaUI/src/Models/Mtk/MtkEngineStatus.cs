namespace SelriZa.UI.Models.Mtk;

public enum MtkEngineStatus
{
    DryRunOnly,
    ExternalReady
}
