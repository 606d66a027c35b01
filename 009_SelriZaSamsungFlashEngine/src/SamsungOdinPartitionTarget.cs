namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// Where one archive entry is written: the PIT partition, its destination, its device type and identifier.
/// </summary>
internal sealed record SamsungOdinPartitionTarget(
    string PartitionName,
    SamsungOdinPartitionDestination Destination,
    uint PartitionType,
    uint Identifier);
