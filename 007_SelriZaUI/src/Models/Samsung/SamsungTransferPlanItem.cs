/*
 * Describes one file's place in a transfer plan: slot as text, path, size, archive entries,
 * estimated bytes and its stage; ArchiveEntryCount is stored apart from ArchiveEntries.
 */
using System.IO;

namespace SelriZa.UI.Models.Samsung;

public class SamsungTransferPlanItem
{
    public string Slot { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Computed from FilePath on each read: "fw/AP_x.tar.md5" gives "AP_x.tar.md5", and the empty
    /// default gives an empty string.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
    public long FileSize { get; set; }
    public int ArchiveEntryCount { get; set; }
    public List<string> ArchiveEntries { get; } = [];
    public long EstimatedTransferBytes { get; set; }
    public int StageOrder { get; set; }
    public string StageName { get; set; } = string.Empty;
    public bool IsRisky { get; set; }
    public bool IsWritableInCurrentBuild { get; set; }
}
