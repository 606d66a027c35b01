/*
 * Turns a batch of downloaded panic log files into a triage report. Each log is analyzed on a
 * background thread by the analyzer service, and each becomes exactly one success or failure item.
 * The collected items are then reduced into count totals and several one-line text summaries.
 * Every summary builder reads only the finished item list, so they must run after the loop
 * completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicTriageService
{
    /// <summary>
    /// Shared by every log in a batch and reused across calls; its own state, if any, is not
    /// managed here.
    /// </summary>
    private readonly ApplePanicAnalyzerService _analyzerService = new();

    public Task<ApplePanicTriageResult> AnalyzeLogsAsync(
        IEnumerable<AppleDevicePanicLogItem> logs,
        CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run means an already-cancelled token cancels the task before
        // any log is read.
        return Task.Run(() => AnalyzeLogs(logs, cancellationToken), cancellationToken);
    }

    private ApplePanicTriageResult AnalyzeLogs(
        IEnumerable<AppleDevicePanicLogItem> logs,
        CancellationToken cancellationToken)
    {
        // A null sequence becomes empty and null entries are dropped. Logs are ordered newest
        // first, and undated logs sort last through DateTime.MinValue. Equal dates are ordered by
        // file name, ignoring case.
        var normalized = (logs ?? Enumerable.Empty<AppleDevicePanicLogItem>())
            .Where(x => x != null)
            .OrderByDescending(x => x.LastModified ?? DateTime.MinValue)
            .ThenBy(x => x.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new ApplePanicTriageResult
        {
            TotalLogCount = normalized.Count
        };

        foreach (var log in normalized)
        {
            // Cancellation throws OperationCanceledException mid-batch, so the partial result is
            // discarded rather than returned.
            cancellationToken.ThrowIfCancellationRequested();

            // Skips the analyzer entirely when the path is blank or the file is gone, and records
            // a failed item instead.
            if (string.IsNullOrWhiteSpace(log.LocalPath) || !File.Exists(log.LocalPath))
            {
                result.Items.Add(CreateFailedItem(log, "Dosya okunamadi."));
                continue;
            }

            try
            {
                var parsed = _analyzerService.AnalyzeFile(log.LocalPath);
                // The log date prefers the file's LastModified and falls back to the parsed
                // timestamp. A blank category becomes "Unknown" and a blank summary becomes "-". A
                // null Analysis yields a confidence score of 0.
                result.Items.Add(new ApplePanicTriageItem
                {
                    DeviceName = log.DeviceName,
                    FileName = log.FileName,
                    LocalPath = log.LocalPath,
                    LogDate = log.LastModified ?? parsed.Timestamp?.LocalDateTime,
                    Category = string.IsNullOrWhiteSpace(parsed.Analysis?.Category) ? "Unknown" : parsed.Analysis.Category,
                    ConfidenceScore = parsed.Analysis?.ConfidenceScore ?? 0,
                    Summary = string.IsNullOrWhiteSpace(parsed.Analysis?.Summary) ? "-" : parsed.Analysis.Summary,
                    AnalysisStatus = "Analiz edildi",
                    IsSuccess = true,
                    ParseResult = parsed
                });
            }
            catch
            {
                // The bare catch turns any analyzer exception into a failed item, so one bad file
                // never stops the batch.
                result.Items.Add(CreateFailedItem(log, "Analiz edilemedi."));
            }
        }

        // Every log adds exactly one item, so these two counts always sum to TotalLogCount.
        result.AnalyzedLogCount = result.Items.Count(x => x.IsSuccess);
        result.FailedLogCount = result.Items.Count(x => !x.IsSuccess);
        result.CategoryDistributionSummary = BuildCategoryDistributionSummary(result.Items);
        result.LatestLogSummary = BuildLatestLogSummary(result.Items);
        result.HighestConfidenceSummary = BuildHighestConfidenceSummary(result.Items);
        result.RepeatedCategorySummary = BuildRepeatedCategorySummary(result.Items);
        result.RepeatedPatternSummary = BuildRepeatedPatternSummary(result.Items);
        return result;
    }

    private static ApplePanicTriageItem CreateFailedItem(AppleDevicePanicLogItem log, string status)
    {
        // Failed items keep only the file's own date. The success-only summaries exclude them
        // through IsSuccess.
        return new ApplePanicTriageItem
        {
            DeviceName = log.DeviceName,
            FileName = log.FileName,
            LocalPath = log.LocalPath,
            LogDate = log.LastModified,
            Category = "-",
            ConfidenceScore = 0,
            Summary = "-",
            AnalysisStatus = status,
            IsSuccess = false
        };
    }

    private static string BuildCategoryDistributionSummary(IEnumerable<ApplePanicTriageItem> items)
    {
        // Successful items are grouped by category, ignoring case, and each group is labelled with
        // its first-seen spelling. For example, three "Kernel" items and one "GPU" item give
        // "Kernel: 3 | GPU: 1". Equal counts are ordered by name.
        var parts = items
            .Where(x => x.IsSuccess)
            .GroupBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(x => x.Count())
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{x.Key}: {x.Count()}")
            .ToList();

        return parts.Count == 0 ? "Dagilim olusturulamadi." : string.Join(" | ", parts);
    }

    private static string BuildLatestLogSummary(IEnumerable<ApplePanicTriageItem> items)
    {
        // Includes failed items too, as long as they carry a date.
        var latest = items
            .Where(x => x.LogDate.HasValue)
            .OrderByDescending(x => x.LogDate!.Value)
            .FirstOrDefault();

        return latest == null
            ? "Tarih bilgisi bulunamadi."
            : $"{latest.ShortFileName} ({latest.TimestampText})";
    }

    private static string BuildHighestConfidenceSummary(IEnumerable<ApplePanicTriageItem> items)
    {
        // Among equal scores, the newer log wins. Undated logs lose every tie.
        var highest = items
            .Where(x => x.IsSuccess)
            .OrderByDescending(x => x.ConfidenceScore)
            .ThenByDescending(x => x.LogDate ?? DateTime.MinValue)
            .FirstOrDefault();

        return highest == null
            ? "Confidence ozeti olusturulamadi."
            : $"{highest.ShortFileName} | {highest.Category} | Score {highest.ConfidenceScore}";
    }

    private static string BuildRepeatedCategorySummary(IEnumerable<ApplePanicTriageItem> items)
    {
        // Same grouping as the distribution summary, but it keeps only categories seen at least
        // twice.
        var repeated = items
            .Where(x => x.IsSuccess)
            .GroupBy(x => x.Category, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .OrderByDescending(x => x.Count())
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => $"{x.Key}: {x.Count()} tekrar")
            .ToList();

        return repeated.Count == 0
            ? "One cikan tekrar eden kategori yok."
            : string.Join(" | ", repeated);
    }

    private static string BuildRepeatedPatternSummary(IEnumerable<ApplePanicTriageItem> items)
    {
        // Groups on the category plus the trimmed summary, ignoring case, and keeps only repeats.
        // At most three groups are kept, highest count first. The stable sort leaves equal-count
        // groups in their order of first appearance.
        var patterns = items
            .Where(x => x.IsSuccess && !string.IsNullOrWhiteSpace(x.Summary) && x.Summary != "-")
            .GroupBy(x =>
            {
                var categoryKey = x.Category;
                var summaryKey = x.Summary.Trim();
                return categoryKey + "|" + summaryKey;
            }, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .OrderByDescending(x => x.Count())
            .Take(3)
            .Select(x =>
            {
                // The group's first item, which is the newest log in it, supplies the displayed
                // category and preview.
                var first = x.First();
                return $"{first.Category}: {first.SummaryPreview} ({x.Count()} log)";
            })
            .ToList();

        return patterns.Count == 0
            ? "Benzer pattern tekrari belirgin degil."
            : string.Join(" | ", patterns);
    }
}
