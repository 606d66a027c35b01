namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinTransferPlan
{
    public IReadOnlyList<SamsungOdinTransferItem> Items { get; init; } = Array.Empty<SamsungOdinTransferItem>();

    public long EstimatedTransferBytes => Items.Sum(item => item.EstimatedTransferBytes);

    public bool IsWritableInCurrentBuild => Items.Count > 0 && Items.All(item => item.IsWritableInCurrentBuild);
}
