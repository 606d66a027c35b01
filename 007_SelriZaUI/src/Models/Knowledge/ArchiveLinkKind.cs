namespace SelriZa.UI.Models.Knowledge;

public enum ArchiveLinkKind
{
    Dump,
    EngRom,
    GlobalRom,
    NvDataNvram,
    QcnEfs,
    XiaomiEngPreloader
}
