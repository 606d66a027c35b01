namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// One slot archive of a transfer plan with the entry names it holds.
/// </summary>
internal sealed class SamsungOdinTransferItem
{
    public string Slot { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public long FileSize { get; init; }
    public IReadOnlyList<string> ArchiveEntries { get; init; } = Array.Empty<string>();
    public long EstimatedTransferBytes { get; init; }
    public int StageOrder { get; init; }
    public bool IsRisky { get; init; }
    public bool IsWritableInCurrentBuild { get; init; }
}
