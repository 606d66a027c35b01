using System.Formats.Tar;

namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// Builds the slot transfer plan from the chosen archives in Odin order: BL, AP, CP, CSC, USERDATA.
/// Blank slots are skipped; an archive that cannot be read or holds no file entries throws.
/// </summary>
internal sealed class SamsungOdinTransferPlanBuilder
{
    public SamsungOdinTransferPlan Build(EngineCommandLineOptions options)
    {
        var cscSlot = string.Equals(options.Mode, "csc", StringComparison.OrdinalIgnoreCase) ? "CSC" : "HOME_CSC";
        var slots = new[]
        {
            ("BL", options.BlPath),
            ("AP", options.ApPath),
            ("CP", options.CpPath),
            (cscSlot, options.CscPath),
            ("USERDATA", options.UserDataPath),
        };

        var items = new List<SamsungOdinTransferItem>();
        for (var index = 0; index < slots.Length; index++)
        {
            var (slot, path) = slots[index];
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var entries = ReadArchiveEntries(path);
            if (entries.Count == 0)
            {
                throw new InvalidDataException(slot + " arsivinde dosya entry yok: " + path);
            }

            items.Add(new SamsungOdinTransferItem
            {
                Slot = slot,
                FilePath = path,
                FileSize = new FileInfo(path).Length,
                ArchiveEntries = entries.Select(entry => entry.Name).ToList(),
                EstimatedTransferBytes = entries.Sum(entry => entry.Size),
                StageOrder = index + 1,
                // A full CSC and USERDATA both wipe user data on the phone.
                IsRisky = slot is "CSC" or "USERDATA",
                IsWritableInCurrentBuild = EngineWriteLock.EnableSamsungRealWrite
            });
        }

        return new SamsungOdinTransferPlan { Items = items };
    }

    private static List<(string Name, long Size)> ReadArchiveEntries(string path)
    {
        var entries = new List<(string Name, long Size)>();
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new TarReader(stream);
        while (reader.GetNextEntry() is { } entry)
        {
            if (entry.EntryType is TarEntryType.RegularFile or TarEntryType.V7RegularFile or TarEntryType.ContiguousFile)
            {
                entries.Add((entry.Name, entry.Length));
            }
        }

        return entries;
    }
}
