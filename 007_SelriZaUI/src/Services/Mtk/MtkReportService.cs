/*
 * Writes an MTK report as indented JSON, with enums written by name, into a SelriZa folder under
 * common application data, and returns the new file's path.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkReportService : IMtkReportService
{
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public string ReportFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "MtkBootloaderLogs");

    public async Task<string> SaveAsync(MtkReport report, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(ReportFolder);
        // The file name carries the local time to the second, so two saves within one second use
        // the same path and the later one overwrites the earlier.
        var path = Path.Combine(ReportFolder, $"mtk-report-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, _jsonOptions), cancellationToken);
        return path;
    }
}
