/*
 * Loads and saves hardware report settings as one indented JSON file under the machine-wide common
 * application data folder. Load creates the folder and writes defaults when no file exists. If
 * reading or parsing fails, it backs up the bad file, then overwrites the original with defaults.
 */
using System.IO;
using System.Text.Json;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public sealed class HardwareTestReportSettingsService
{
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public string SettingsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "HardwareTestLogs",
        "ReportSettings");

    public string SettingsPath => Path.Combine(SettingsFolder, "hardware-report-settings.json");

    public HardwareTestReportSettings Load()
    {
        Directory.CreateDirectory(SettingsFolder);

        // On first run the defaults are written, so the file exists after Load returns.
        if (!File.Exists(SettingsPath))
        {
            var defaults = new HardwareTestReportSettings();
            Save(defaults);
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(SettingsPath);
            // A JSON null returns defaults without rewriting the file.
            return JsonSerializer.Deserialize<HardwareTestReportSettings>(json, _jsonOptions)
                   ?? new HardwareTestReportSettings();
        }
        catch
        {
            BackupCorruptSettings();
            var defaults = new HardwareTestReportSettings();
            Save(defaults);
            return defaults;
        }
    }

    public void Save(HardwareTestReportSettings settings)
    {
        Directory.CreateDirectory(SettingsFolder);
        // A null settings argument is saved as defaults.
        var json = JsonSerializer.Serialize(settings ?? new HardwareTestReportSettings(), _jsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    private void BackupCorruptSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return;
            }

            // The file is copied rather than moved, because Load's Save call right after
            // overwrites the original. Errors here are swallowed so Load still returns defaults.
            var backupPath = SettingsPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
            File.Copy(SettingsPath, backupPath, overwrite: true);
        }
        catch
        {
        }
    }
}
