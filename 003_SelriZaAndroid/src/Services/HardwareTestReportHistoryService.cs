/*
 * Keeps a JSON index of exported hardware test reports and answers history queries from it.
 * SaveToHistory writes HTML, TXT and JSON exports through HardwareTestReportExportService, builds
 * an index entry with BuildHistoryItem and rewrites the whole index file. GetLatest and Search
 * read the index from disk on every call and sort it newest first, because no index is held in
 * memory. An index file that fails to read or parse is copied to a timestamped backup and treated
 * as empty. Report folders are ensured through the export service before each read or write.
 */
using System.IO;
using System.Text.Json;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public sealed class HardwareTestReportHistoryService
{
    /// <summary>
    /// Supplies folder paths, base file names and the export writers; the index file lives in its
    /// IndexFolder.
    /// </summary>
    private readonly HardwareTestReportExportService _exportService;
    /// <summary>
    /// Used both to read and to write the index; null properties are left out of the written JSON.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public HardwareTestReportHistoryService()
    {
        _exportService = new HardwareTestReportExportService();
    }

    /// <summary>
    /// Recomputed on each access from the export service's index folder.
    /// </summary>
    public string IndexPath => Path.Combine(_exportService.IndexFolder, "hardware-report-index.json");

    /// <summary>
    /// Sorted newest CreatedAt first. A maxCount below 1 is raised to 1, so a request for 0 still
    /// returns up to one item, and an empty index returns an empty list.
    /// </summary>
    public IReadOnlyList<HardwareTestReportHistoryItem> GetLatest(int maxCount = 20)
    {
        return LoadIndex().Items
            .OrderByDescending(x => x.CreatedAt)
            .Take(Math.Max(1, maxCount))
            .ToList();
    }

    public IReadOnlyList<HardwareTestReportHistoryItem> Search(
        string query,
        string risk,
        string partialFilter,
        int maxCount = 20)
    {
        var items = LoadIndex().Items.AsEnumerable();

        // A blank query skips this filter; otherwise the query must appear, ignoring case, as a
        // substring of the serial, source log path, summary or log hash.
        if (!string.IsNullOrWhiteSpace(query))
        {
            items = items.Where(x =>
                x.DeviceSerial.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.SourceLogPath.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.ShortSummary.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                x.SourceLogHash.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // A blank risk or one of the listed all-labels keeps every item; any other value must
        // equal the stored OverallRisk text, ignoring case.
        if (!IsAllFilter(risk))
        {
            items = items.Where(x => x.OverallRisk.Equals(risk, StringComparison.OrdinalIgnoreCase));
        }

        // A partialFilter matching neither label keeps both full and partial logs.
        if (IsFullLogFilter(partialFilter))
        {
            items = items.Where(x => !x.IsPartialLog);
        }
        else if (IsPartialLogFilter(partialFilter))
        {
            items = items.Where(x => x.IsPartialLog);
        }

        return items
            .OrderByDescending(x => x.CreatedAt)
            .Take(Math.Max(1, maxCount))
            .ToList();
    }

    /// <summary>
    /// Returns an earlier entry instead of exporting again when its SourceLogHash equals the
    /// report's non-blank RawLogHash and all three of its report files still exist. If several
    /// entries match, the newest one wins.
    /// </summary>
    public HardwareTestReportHistoryItem SaveToHistory(
        HardwareTestReport report,
        HardwareTestTransferSummary transferSummary)
    {
        _exportService.EnsureReportFolders();

        var index = LoadIndex();
        var existing = index.Items
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefault(x =>
                !string.IsNullOrWhiteSpace(report.RawLogHash) &&
                x.SourceLogHash.Equals(report.RawLogHash, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(x.HtmlReportPath) &&
                File.Exists(x.TxtReportPath) &&
                File.Exists(x.JsonReportPath));

        if (existing != null)
        {
            return existing;
        }

        // The three exports share one base name and are written before the index is touched, so an
        // export that throws leaves the index unchanged.
        var baseFileName = _exportService.BuildBaseFileName(report);
        var htmlPath = Path.Combine(_exportService.HtmlFolder, baseFileName + ".html");
        var txtPath = Path.Combine(_exportService.TxtFolder, baseFileName + ".txt");
        var jsonPath = Path.Combine(_exportService.JsonFolder, baseFileName + ".json");

        _exportService.ExportHtml(report, htmlPath);
        _exportService.ExportTxt(report, txtPath);
        _exportService.ExportJson(report, transferSummary, jsonPath);

        var item = BuildHistoryItem(report, transferSummary, htmlPath, txtPath, jsonPath);
        // ReportId is taken from the hash, so an older entry with the same id, such as one whose
        // files were deleted, is replaced rather than duplicated.
        index.Items.RemoveAll(x => x.ReportId.Equals(item.ReportId, StringComparison.OrdinalIgnoreCase));
        index.Items.Add(item);
        SaveIndex(index);

        return item;
    }

    /// <summary>
    /// Transfer summary values win when a summary is given. Without one, the partial flag comes
    /// from the report and IsUsableForAnalysis defaults to true.
    /// </summary>
    private HardwareTestReportHistoryItem BuildHistoryItem(
        HardwareTestReport report,
        HardwareTestTransferSummary transferSummary,
        string htmlPath,
        string txtPath,
        string jsonPath)
    {
        var overallRisk = HardwareTestReportExportService.GetOverallRisk(report);
        var isPartial = transferSummary?.IsPartial ?? HardwareTestReportExportService.IsPartialLog(report);

        return new HardwareTestReportHistoryItem
        {
            ReportId = report.RawLogHash.Length >= 16
                ? report.RawLogHash[..16]
                : Guid.NewGuid().ToString("N"),
            CreatedAt = DateTime.Now,
            DeviceSerial = !string.IsNullOrWhiteSpace(transferSummary?.DeviceSerial)
                ? transferSummary.DeviceSerial
                : HardwareTestReportExportService.ExtractDeviceSerial(report),
            SourceLogPath = report.SourceFilePath,
            SourceLogHash = report.RawLogHash,
            OverallRisk = overallRisk.ToString(),
            CriticalCount = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.Critical),
            HighCount = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.High),
            MediumCount = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.Medium),
            InfoCount = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.Info),
            PassCount = report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Pass),
            FailCount = report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Fail),
            RestrictedCount = report.StatusCounts.GetValueOrDefault(HardwareTestStatus.RestrictedByOs),
            SkippedCount = report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Skipped),
            TechnicianReportPath = txtPath,
            CustomerReportPath = htmlPath,
            HtmlReportPath = htmlPath,
            TxtReportPath = txtPath,
            JsonReportPath = jsonPath,
            TransferTelemetryPath = transferSummary?.SourceTelemetryPath ?? string.Empty,
            IsPartialLog = isPartial,
            IsUsableForAnalysis = transferSummary?.IsUsableForAnalysis ?? true,
            ShortSummary = BuildShortSummary(report, isPartial)
        };
    }

    /// <summary>
    /// Picks the first Critical, High or Medium finding in list order, not necessarily the most
    /// severe one, and puts a partial-log prefix in front when isPartial is set.
    /// </summary>
    private static string BuildShortSummary(HardwareTestReport report, bool isPartial)
    {
        var critical = report.Findings.FirstOrDefault(x =>
            x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High or HardwareTestRiskLevel.Medium);

        return (isPartial ? "Kısmi log. " : string.Empty) +
               (critical?.Title ?? "Belirgin kritik bulgu yok.");
    }

    /// <summary>
    /// A missing file yields an empty index without creating the file. A JSON null also yields an
    /// empty index.
    /// </summary>
    private HardwareTestReportHistoryIndex LoadIndex()
    {
        _exportService.EnsureReportFolders();

        if (!File.Exists(IndexPath))
        {
            return new HardwareTestReportHistoryIndex();
        }

        try
        {
            var json = File.ReadAllText(IndexPath);
            return JsonSerializer.Deserialize<HardwareTestReportHistoryIndex>(json, _jsonOptions)
                   ?? new HardwareTestReportHistoryIndex();
        }
        catch
        {
            // The bad file is copied aside first, so the next SaveIndex can overwrite the original
            // without losing its content.
            BackupCorruptIndex();
            return new HardwareTestReportHistoryIndex();
        }
    }

    /// <summary>
    /// Stamps UpdatedAt and rewrites the whole file from the index passed in; nothing is merged
    /// with what is currently on disk.
    /// </summary>
    private void SaveIndex(HardwareTestReportHistoryIndex index)
    {
        _exportService.EnsureReportFolders();
        index.UpdatedAt = DateTime.Now;
        var json = JsonSerializer.Serialize(index, _jsonOptions);
        File.WriteAllText(IndexPath, json);
    }

    /// <summary>
    /// The backup name has one-second resolution, so two failures in the same second overwrite the
    /// same backup. Errors are swallowed so that LoadIndex still falls back to an empty index.
    /// </summary>
    private void BackupCorruptIndex()
    {
        try
        {
            if (!File.Exists(IndexPath))
            {
                return;
            }

            var backupPath = IndexPath + ".corrupt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
            File.Copy(IndexPath, backupPath, overwrite: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null or whitespace counts as all, as does any of the listed labels compared ignoring case.
    /// </summary>
    private static bool IsAllFilter(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        return value.Equals("Tümü", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("TÃ¼mÃ¼", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("All", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFullLogFilter(string value)
    {
        return value.Equals("Tam Log", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts either of the two listed labels, ignoring case.
    /// </summary>
    private static bool IsPartialLogFilter(string value)
    {
        return value.Equals("Kısmi Log", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("KÄ±smi Log", StringComparison.OrdinalIgnoreCase);
    }
}
