/*
 * Turns a raw hardware test log into a `HardwareTestReport`. The parser yields entries, the rule
 * engine turns them into findings, and the report is filled with header values, a SHA-256 hash of
 * the raw text, counts, filtered title lists and RF and sensor summaries. The risk scorer then
 * reads that partly filled report. Its scores are stored, and the text service writes the summary
 * and report texts last, so each step depends on the ones before it.
 */
using System.Security.Cryptography;
using System.Text;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class HardwareTestReportBuilder
{
    private readonly HardwareTestLogParser _parser;
    private readonly HardwareTestRuleEngine _ruleEngine;
    private readonly IHardwareTestAiReportService _reportTextService;

    public HardwareTestReportBuilder()
        : this(new HardwareTestLogParser(), new HardwareTestRuleEngine(), new OfflineTemplateHardwareTestAiReportService())
    {
    }

    /// <summary>
    /// These two helpers are always built with their defaults and cannot be supplied through a
    /// constructor.
    /// </summary>
    private readonly HardwareFaultKnowledgeService _knowledgeService = new();
    private readonly HardwareTestRiskScoringService _riskScoringService = new();

    public HardwareTestReportBuilder(
        HardwareTestLogParser parser,
        HardwareTestRuleEngine ruleEngine,
        IHardwareTestAiReportService reportTextService)
    {
        _parser = parser;
        _ruleEngine = ruleEngine;
        _reportTextService = reportTextService;
    }

    public HardwareTestReport Build(string rawLog, string sourceFilePath = "", string appVersion = "")
    {
        var entries = _parser.Parse(rawLog);
        var findings = _ruleEngine.Evaluate(entries);
        var report = new HardwareTestReport
        {
            CreatedAt = DateTime.Now,
            SourceFilePath = sourceFilePath ?? string.Empty,
            DeviceModel = ExtractHeaderValue(rawLog, "DeviceModel"),
            DeviceSerial = ExtractHeaderValue(rawLog, "DeviceSerial"),
            RawLog = rawLog ?? string.Empty,
            RawLogHash = ComputeSha256(rawLog ?? string.Empty),
            AppVersion = appVersion ?? string.Empty,
            Entries = entries,
            Findings = findings
        };

        // Counts include only the values that occur, so a status, risk level or category with no
        // items has no dictionary key.
        report.StatusCounts = entries.GroupBy(x => x.Status).ToDictionary(x => x.Key, x => x.Count());
        report.RiskCounts = findings.GroupBy(x => x.RiskLevel).ToDictionary(x => x.Key, x => x.Count());
        report.CategoryCounts = entries.GroupBy(x => x.Category).ToDictionary(x => x.Key, x => x.Count());
        report.Recommendations = findings.Select(x => new HardwareTestRecommendation
        {
            Category = x.Category,
            RiskLevel = x.RiskLevel,
            TechnicianNote = x.TechnicianNote,
            CustomerNote = x.CustomerNote
        }).ToList();
        // Titles of Info-level findings count as healthy components; duplicates that differ only
        // in case are removed. The next two lists follow the same pattern for their risk levels.
        report.HealthyComponents = findings
            .Where(x => x.RiskLevel == HardwareTestRiskLevel.Info)
            .Select(x => x.Title)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        report.TestEnvironmentWarnings = findings
            .Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment)
            .Select(x => x.Title)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        report.OsRestrictions = findings
            .Where(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted)
            .Select(x => x.Title)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        report.RfSummary = BuildRfSummary(entries);
        report.SensorSummary = BuildSensorSummary(findings);
        report.KnowledgeMatches = _knowledgeService.GetMatches(findings).ToList();
        // Scoring runs after every count, list, summary and knowledge match is set, and before any
        // text exists; moving it earlier would score an incomplete report.
        var riskScore = _riskScoringService.Score(report);
        report.HealthScore = riskScore.OverallHealthScore;
        report.DeliveryRisk = riskScore.DeliveryRisk;
        report.RiskReasonSummary = riskScore.RiskReasonSummary;
        // The provider type is always `OfflineTemplate`, whatever service was injected.
        var aiResult = _reportTextService.BuildReport(new HardwareTestAiReportRequest
        {
            Report = report,
            ProviderType = HardwareTestAiProviderType.OfflineTemplate
        });
        report.ExecutiveSummary = aiResult.ExecutiveSummary;
        report.TechnicianReportText = aiResult.TechnicianReportText;
        report.CustomerReportText = aiResult.CustomerReportText;

        return report;
    }

    private static List<string> BuildRfSummary(IEnumerable<HardwareTestLogEntry> entries)
    {
        var summary = new List<string>();
        // Keeps the RF or cellular messages that mention `SIM=` or `Baseband=`, in first-seen
        // order, skipping case-insensitive duplicates.
        foreach (var entry in entries.Where(x => x.IsRfDetail || x.Category == HardwareTestCategory.CellularRf))
        {
            if (entry.Message.Contains("SIM=", StringComparison.OrdinalIgnoreCase) ||
                entry.Message.Contains("Baseband=", StringComparison.OrdinalIgnoreCase))
            {
                if (!summary.Contains(entry.Message, StringComparer.OrdinalIgnoreCase))
                {
                    summary.Add(entry.Message);
                }
            }
        }

        return summary;
    }

    private static string BuildSensorSummary(IEnumerable<HardwareTestFinding> findings)
    {
        // Uses the evidence of the first finding with the sensor inventory rule id, or an empty
        // string when there is none.
        return findings.FirstOrDefault(x => x.RuleId == "SENSOR_INVENTORY_PASS")?.Evidence ?? string.Empty;
    }

    private static string ComputeSha256(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static string ExtractHeaderValue(string rawLog, string name)
    {
        if (string.IsNullOrWhiteSpace(rawLog) || string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        // Only the first 30 lines are searched, and the first case-insensitive match wins. For
        // example `# DeviceModel= X1 ` gives `X1`; a missing header gives an empty string.
        var prefix = "# " + name + "=";
        var lines = rawLog.Replace("\r", string.Empty).Split('\n');
        foreach (var line in lines.Take(30))
        {
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return line[prefix.Length..].Trim();
            }
        }

        return string.Empty;
    }
}
