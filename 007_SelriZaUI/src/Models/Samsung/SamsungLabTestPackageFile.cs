/*
 * Describes one firmware file in a lab test package: its slot, paths, size, hashes, archive check
 * and test-copy transfer state. Md5Status is text starting at "NotChecked" while Sha256 starts
 * empty, and FilePath, SourcePath and TestCopyPath are separate fields that nothing here keeps
 * related.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungLabTestPackageFile
{
    public SamsungFirmwareSlot Slot { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string Md5Status { get; set; } = "NotChecked";
    public bool IsHomeCsc { get; set; }
    public bool ArchiveReadable { get; set; }
    public string ArchiveMessage { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public bool NativeTransferStarted { get; set; }
    public bool NativeTransferFinished { get; set; }
    public string TestCopyPath { get; set; } = string.Empty;
    public string NativeTransferStatus { get; set; } = string.Empty;
}
