/*
 * Writes an execution result as indented JSON into a machine-wide folder under common application
 * data, and returns the written file's path.
 */
using System.IO;
using System.Text.Json;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootExecutionLogService
{
    public string LogFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "XiaomiFastbootLogs",
        "Operations");

    public async Task<string> SaveAsync(XiaomiFastbootExecutionResult result, CancellationToken cancellationToken)
    {
        // CreateDirectory leaves an existing folder untouched, so calling it on every save is
        // harmless.
        Directory.CreateDirectory(LogFolder);
        // File names carry the local time to the second, in yyyyMMdd-HHmmss form.
        var path = Path.Combine(LogFolder, $"xiaomi-fastboot-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return path;
    }
}
