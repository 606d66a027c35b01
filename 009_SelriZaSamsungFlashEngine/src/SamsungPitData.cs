/*
 * Parses a Samsung PIT partition table from raw bytes and matches firmware archive entry names
 * against it. Parse checks the identifier, reads the entry count from the 28-byte header, and
 * verifies that every 132-byte entry fits. It then reads each entry's little-endian fields and
 * three NUL-padded names, keeping only entries that have a partition name. TryResolveFlashEntry
 * normalizes both sides the same way before comparing.
 */
using System.Text;

namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungPitData
{
    private const uint FileIdentifier = 0x12349876;
    private const int HeaderSize = 28;
    private const int EntrySize = 132;

    public IReadOnlyList<SamsungPitEntry> Entries { get; private init; } = Array.Empty<SamsungPitEntry>();

    public static SamsungPitData Parse(byte[] data)
    {
        if (data.Length < HeaderSize || ReadUInt32(data, 0) != FileIdentifier)
        {
            throw new InvalidDataException("PIT imzasi gecersiz.");
        }

        var entryCount = ReadUInt32(data, 4);
        // Counts above 1024 are rejected before the length math, which keeps entryCount * 132 well
        // within int range. A count of 0 yields an empty table.
        if (entryCount > 1024)
        {
            throw new InvalidDataException("PIT entry sayisi gecersiz: " + entryCount);
        }

        // Example: 10 entries need 28 + 10 * 132 = 1348 bytes.
        var requiredLength = HeaderSize + checked((int)entryCount * EntrySize);
        if (data.Length < requiredLength)
        {
            throw new InvalidDataException("PIT verisi eksik.");
        }

        var entries = new List<SamsungPitEntry>((int)entryCount);
        for (var index = 0; index < entryCount; index++)
        {
            // Each entry holds nine 4-byte values followed by three 32-byte name fields at 36, 68
            // and 100, filling exactly 132 bytes.
            var offset = HeaderSize + index * EntrySize;
            var entry = new SamsungPitEntry
            {
                BinaryType = ReadUInt32(data, offset),
                DeviceType = ReadUInt32(data, offset + 4),
                Identifier = ReadUInt32(data, offset + 8),
                Attributes = ReadUInt32(data, offset + 12),
                UpdateAttributes = ReadUInt32(data, offset + 16),
                BlockSizeOrOffset = ReadUInt32(data, offset + 20),
                BlockCount = ReadUInt32(data, offset + 24),
                FileOffset = ReadUInt32(data, offset + 28),
                FileSize = ReadUInt32(data, offset + 32),
                PartitionName = ReadCString(data, offset + 36, 32),
                FlashFileName = ReadCString(data, offset + 68, 32),
                FotaFileName = ReadCString(data, offset + 100, 32)
            };

            // Entries with a blank partition name are dropped, so Entries can hold fewer items
            // than entryCount.
            if (!string.IsNullOrWhiteSpace(entry.PartitionName))
            {
                entries.Add(entry);
            }
        }

        return new SamsungPitData
        {
            Entries = entries
        };
    }

    /// <summary>
    /// Returns the first entry, in table order, whose flash file name, partition name or FOTA file
    /// name matches after normalization. Example: "system.img.lz4" matches an entry whose flash
    /// file is "system.img".
    /// </summary>
    public bool TryResolveFlashEntry(string firmwareEntryName, out SamsungPitEntry? entry)
    {
        var normalized = NormalizeFirmwareName(firmwareEntryName);
        entry = Entries.FirstOrDefault(x =>
            NamesMatch(x.FlashFileName, normalized) ||
            NamesMatch(x.PartitionName, normalized) ||
            NamesMatch(x.FotaFileName, normalized));
        return entry is not null;
    }

    private static bool NamesMatch(string candidate, string normalizedFirmwareName)
    {
        // Blank PIT names never match, so an empty firmware name cannot pick an entry with an
        // empty field.
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        return string.Equals(NormalizeFirmwareName(candidate), normalizedFirmwareName, StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeFirmwareName(string name)
    {
        // Example: "a\b\cache.img.lz4" becomes "cache.img". Only one trailing .lz4 is removed.
        name = name.Replace('\\', '/');
        var slash = name.LastIndexOf('/');
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        if (name.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        return name.Trim();
    }

    private static string ReadCString(byte[] data, int offset, int count)
    {
        var value = Encoding.ASCII.GetString(data, offset, count);
        var zero = value.IndexOf('\0');
        if (zero >= 0)
        {
            value = value[..zero];
        }

        return value.Trim();
    }

    /// <summary>
    /// Little-endian: the bytes 01 00 00 00 read as 1.
    /// </summary>
    private static uint ReadUInt32(byte[] buffer, int offset)
    {
        return buffer[offset] |
               ((uint)buffer[offset + 1] << 8) |
               ((uint)buffer[offset + 2] << 16) |
               ((uint)buffer[offset + 3] << 24);
    }
}
