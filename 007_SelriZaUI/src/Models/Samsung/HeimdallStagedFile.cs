namespace SelriZa.UI.Models.Samsung;

/// <summary>A mapped image taken out of its archive (LZ4 unpacked) and ready for heimdall flash.</summary>
public class HeimdallStagedFile
{
    public string PartitionName { get; set; } = string.Empty;
    public string FinalImagePath { get; set; } = string.Empty;
    public long FinalSizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public bool WasLz4Decompressed { get; set; }
}
