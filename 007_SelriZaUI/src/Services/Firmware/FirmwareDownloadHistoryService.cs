using System.Text.Json;

namespace SelriZa.UI.Services.Firmware;

/// <summary>Keeps the firmware download history in one JSON file per Windows user.</summary>
public class FirmwareDownloadHistoryService
{
    public string HistoryPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "firmware-download-history.json");

    /// <summary>Newest first; a missing or unreadable file gives an empty history.</summary>
    public List<FirmwareDownloadHistoryItem> Load()
    {
        try
        {
            return File.Exists(HistoryPath)
                ? (JsonSerializer.Deserialize<List<FirmwareDownloadHistoryItem>>(File.ReadAllText(HistoryPath)) ?? []).OrderByDescending(x => x.CreatedAt).ToList()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public void Save(List<FirmwareDownloadHistoryItem> items)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
        File.WriteAllText(HistoryPath, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Clear()
    {
        if (File.Exists(HistoryPath))
            File.Delete(HistoryPath);
    }
}
