namespace SelriZa.UI.Models.Knowledge;

/// <summary>
/// Names and traits of the archive link kinds. Category is also the issue category under which a
/// link is stored as a knowledge record, so it must not change.
/// </summary>
public static class ArchiveLinkKinds
{
    public static string Category(ArchiveLinkKind kind) => kind switch
    {
        ArchiveLinkKind.Dump => "Dump Arşivi",
        ArchiveLinkKind.EngRom => "ENG ROM Arşivi",
        ArchiveLinkKind.GlobalRom => "Global ROM Arşivi",
        ArchiveLinkKind.NvDataNvram => "NVData / NVRAM Arşivi",
        ArchiveLinkKind.QcnEfs => "QCN / EFS Arşivi",
        ArchiveLinkKind.XiaomiEngPreloader => "Xiaomi ENG Preloader Arşivi",
        _ => kind.ToString()
    };

    /// <summary>Dumps and partition backups carry a memory type and a file type.</summary>
    public static bool HasFileMetadata(ArchiveLinkKind kind) => kind is ArchiveLinkKind.Dump or ArchiveLinkKind.NvDataNvram or ArchiveLinkKind.QcnEfs;
}
