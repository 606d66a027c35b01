using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Writes each Samsung flash operation log as JSON under the machine-wide SelriZa folder.</summary>
public class SamsungFlashOperationLogService : ISamsungFlashOperationLogService
{
    public string LogFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa", "SamsungFlashLogs");

    public async Task<string> SaveAsync(SamsungFlashOperationLog log, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(LogFolder);
        var path = Path.Combine(LogFolder, $"samsung-flash-{log.OperationId}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } }), cancellationToken);
        return path;
    }
}
