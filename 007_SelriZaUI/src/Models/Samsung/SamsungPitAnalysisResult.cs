/*
 * Holds what was read from one PIT file: size, readability, signature presence, partition names,
 * and a warning or error text, both starting empty.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungPitAnalysisResult
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public bool IsReadable { get; set; }
    public bool HasPitSignature { get; set; }
    public List<string> PartitionNames { get; } = [];
    public string Warning { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
