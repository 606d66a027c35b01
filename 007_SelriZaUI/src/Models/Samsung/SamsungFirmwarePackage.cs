namespace SelriZa.UI.Models.Samsung;

public class SamsungFirmwarePackage
{
    public string PitFilePath { get; set; } = string.Empty;
    public Dictionary<SamsungFirmwareSlot, SamsungFirmwareFile> Files { get; set; } = new();
    public long PitSizeBytes { get; set; }

    public SamsungFirmwareFile? GetFile(SamsungFirmwareSlot slot) => Files.TryGetValue(slot, out var file) ? file : null;
}
