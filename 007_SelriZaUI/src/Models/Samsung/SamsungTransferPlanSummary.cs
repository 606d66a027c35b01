/*
 * Groups a transfer plan's items and stage names with its totals; the totals are stored as
 * assigned rather than summed from Items, and NoDataWritten starts true.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungTransferPlanSummary
{
    public List<SamsungTransferPlanItem> Items { get; } = [];
    public List<string> StageList { get; } = [];
    public long TotalEstimatedTransferBytes { get; set; }
    public int TotalArchiveEntryCount { get; set; }
    public bool NoDataWritten { get; set; } = true;
    public bool TransferPlanCreated { get; set; }
    public bool IsWritableInCurrentBuild { get; set; }
    public bool EngineWriteEnabled { get; set; }
}
