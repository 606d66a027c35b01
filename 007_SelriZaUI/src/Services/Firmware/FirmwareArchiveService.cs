namespace SelriZa.UI.Services.Firmware;

/// <summary>The firmware archive: Documents\SelriZa Firmware\brand\model\region\version.</summary>
public class FirmwareArchiveService
{
    public string ArchiveRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SelriZa Firmware");

    public string EnsureArchiveDirectory(string brand, string model, string region, string version)
    {
        static string Safe(string value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : string.Concat(value.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var directory = Path.Combine(ArchiveRoot, Safe(brand), Safe(model), Safe(region), Safe(version));
        Directory.CreateDirectory(directory);
        return directory;
    }
}
