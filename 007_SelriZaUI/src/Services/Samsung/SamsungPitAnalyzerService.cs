using System.Text;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Reads a Samsung PIT file: a 28-byte header starting with 0x12349876 and the entry count,
/// then 132-byte entries whose partition name sits at byte 36 (32 bytes, NUL padded).
/// </summary>
public class SamsungPitAnalyzerService : ISamsungPitAnalyzerService
{
    private const uint PitMagic = 0x12349876;
    private const int HeaderSize = 28, EntrySize = 132, NameOffset = 36, NameSize = 32;

    public async Task<SamsungPitAnalysisResult> AnalyzeAsync(string path, CancellationToken cancellationToken)
    {
        var result = new SamsungPitAnalysisResult { FilePath = path, FileName = Path.GetFileName(path) };
        if (!File.Exists(path))
        {
            result.Error = "PIT dosyasi bulunamadi.";
            return result;
        }

        var data = await File.ReadAllBytesAsync(path, cancellationToken);
        result.FileSizeBytes = data.Length;
        result.IsReadable = data.Length >= HeaderSize;
        result.HasPitSignature = result.IsReadable && BitConverter.ToUInt32(data, 0) == PitMagic;
        if (!result.HasPitSignature)
        {
            result.Warning = "PIT imzasi bulunamadi.";
            return result;
        }

        var count = BitConverter.ToInt32(data, 4);
        for (var i = 0; i < count && HeaderSize + (i + 1) * EntrySize <= data.Length; i++)
        {
            var name = Encoding.ASCII.GetString(data, HeaderSize + i * EntrySize + NameOffset, NameSize).TrimEnd('\0');
            if (name.Length > 0)
                result.PartitionNames.Add(name);
        }

        if (result.PartitionNames.Count < count)
            result.Warning = $"PIT {count} bolum bildiriyor, {result.PartitionNames.Count} okundu.";
        return result;
    }
}
