/*
 * Turns a hardware test report into fixed Turkish template texts and sets UsedExternalAi to false.
 * BuildReport puts together a technician report, a customer report, an executive summary and the
 * top three findings and recommendations. Private helpers filter report.Findings by risk level and
 * merge knowledge-match advice with recommendation notes, removing case-insensitive duplicates.
 * Each text is built in a StringBuilder, with a blank line after each section and a final trim.
 * HardwareTestReportExportService.IsPartialLog adds partial-log notes, and it takes priority when
 * the executive state is chosen.
 */
using System.Text;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class OfflineTemplateHardwareTestAiReportService : IHardwareTestAiReportService
{
    /// <summary>
    /// Reads everything from request.Report. KeyFindings and KeyRecommendations repeat the first
    /// three items that BuildExecutiveSummary already lists, because both call the same helpers
    /// with the same Take(3).
    /// </summary>
    public HardwareTestAiReportResult BuildReport(HardwareTestAiReportRequest request)
    {
        var report = request.Report;
        var executive = BuildExecutiveSummary(report);
        return new HardwareTestAiReportResult
        {
            ProviderType = HardwareTestAiProviderType.OfflineTemplate,
            ExecutiveSummary = executive,
            TechnicianReportText = BuildTechnicianReport(report),
            CustomerReportText = BuildCustomerReport(report),
            KeyFindings = BuildKeyFindings(report).Take(3).ToList(),
            KeyRecommendations = BuildKeyRecommendations(report).Take(3).ToList(),
            UsedExternalAi = false
        };
    }

    /// <summary>
    /// Sections follow a fixed order: header, assessment, findings grouped by risk, knowledge,
    /// retest plan, sales note, RF, sensor and status counts. A section with no content adds
    /// nothing.
    /// </summary>
    public string BuildTechnicianReport(HardwareTestReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DONANIM TESTI TEKNISYEN RAPORU");
        sb.AppendLine($"Olusturma: {report.CreatedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Cihaz Modeli: {FirstVisible(report.DeviceModel, "unknown")}");
        sb.AppendLine($"Cihaz Seri: {FirstVisible(report.DeviceSerial, "unknown")}");
        sb.AppendLine($"Genel Saglik Skoru: {report.HealthScore}/100");
        sb.AppendLine($"Teslim Riski: {ToDisplayRisk(report.DeliveryRisk)}");
        // The risk reason line is written only when the summary has visible text.
        if (!string.IsNullOrWhiteSpace(report.RiskReasonSummary))
        {
            sb.AppendLine($"Risk Gerekcesi: {report.RiskReasonSummary}");
        }
        if (HardwareTestReportExportService.IsPartialLog(report))
        {
            sb.AppendLine("Not: Bu rapor kismi log uzerinden olusturulmustur; tamamlanmamis test ihtimali dikkate alinmalidir.");
        }
        sb.AppendLine();

        sb.AppendLine("GENEL DEGERLENDIRME");
        sb.AppendLine($"- {BuildHealthSentence(report)}");
        sb.AppendLine("- Rapor dili log bulgulari ile sinirlidir; kesin parca/anakart teshisi uretmez.");
        sb.AppendLine();

        // Critical and High share one section. The knowledge block sits between the Medium
        // findings and the test-environment findings, so likely causes follow the real issues and
        // come before the environment gaps.
        AppendFindings(sb, "KRITIK / YUKSEK RISK BULGULAR", report.Findings.Where(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High));
        AppendFindings(sb, "ORTA RISK BULGULAR", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.Medium));
        AppendKnowledge(sb, report.KnowledgeMatches);
        AppendFindings(sb, "TEST ORTAMI KAYNAKLI EKSIKLER", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment));
        AppendFindings(sb, "ANDROID / UYGULAMA KISITLARI", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted));
        AppendFindings(sb, "SAGLIKLI BILESENLER", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.Info));
        AppendRetestPlan(sb, report);
        // Unlike the sections before it, the sales note is always written, even when delivery risk
        // is low.
        AppendSalesRiskNote(sb, report);

        if (report.RfSummary.Count > 0)
        {
            sb.AppendLine("RF OZETI:");
            foreach (var rf in report.RfSummary)
            {
                sb.AppendLine($"- {rf}");
            }
            sb.AppendLine();
        }

        if (!string.IsNullOrWhiteSpace(report.SensorSummary))
        {
            sb.AppendLine("SENSOR OZETI:");
            sb.AppendLine($"- {report.SensorSummary}");
            sb.AppendLine();
        }

        sb.AppendLine("DURUM SAYILARI:");
        // Sorting by the key's string form makes the order independent of the dictionary's order.
        // Enum keys therefore sort alphabetically by name, not by numeric value.
        foreach (var count in report.StatusCounts.OrderBy(x => x.Key.ToString()))
        {
            sb.AppendLine($"- {count.Key}: {count.Value}");
        }

        // Trim removes the blank line left after the last section.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Leaves out the serial, evidence and technician notes. Each finding is shown through
    /// SafeCustomerNote, so the title is used when no customer note exists.
    /// </summary>
    public string BuildCustomerReport(HardwareTestReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DONANIM TESTI MUSTERI RAPORU");
        sb.AppendLine($"Olusturma: {report.CreatedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Cihaz Modeli: {FirstVisible(report.DeviceModel, "unknown")}");
        sb.AppendLine($"Genel Durum: {BuildCustomerHealthText(report)}");
        sb.AppendLine($"Teslim Riski: {ToDisplayRisk(report.DeliveryRisk)}");
        if (HardwareTestReportExportService.IsPartialLog(report))
        {
            sb.AppendLine("Not: Bu rapor kismi log uzerinden hazirlanmistir; bazi testler tamamlanmamis olabilir.");
        }
        sb.AppendLine();

        // Critical, High and Medium findings are merged into one list in report order and are not
        // deduplicated.
        var issues = report.Findings
            .Where(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High or HardwareTestRiskLevel.Medium)
            .ToList();
        if (issues.Count > 0)
        {
            sb.AppendLine("SORUN GORULEN ALANLAR:");
            foreach (var item in issues)
            {
                sb.AppendLine($"- {SafeCustomerNote(item)}");
            }
            sb.AppendLine();
        }

        // Keeps the first five distinct explanations in match order, with case ignored, so
        // "Battery worn" and "battery worn" count as one.
        var explanations = report.KnowledgeMatches
            .Where(x => !string.IsNullOrWhiteSpace(x.CustomerFriendlyExplanation))
            .Select(x => x.CustomerFriendlyExplanation)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
        if (explanations.Count > 0)
        {
            sb.AppendLine("SADE ACIKLAMA:");
            foreach (var explanation in explanations)
            {
                sb.AppendLine($"- {explanation}");
            }
            sb.AppendLine();
        }

        var environment = report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment).ToList();
        if (environment.Count > 0)
        {
            sb.AppendLine("TEKRAR TEST GEREKTIREN ALANLAR:");
            foreach (var item in environment)
            {
                sb.AppendLine($"- {SafeCustomerNote(item)}");
            }
            sb.AppendLine();
        }

        var restricted = report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted).ToList();
        if (restricted.Count > 0)
        {
            sb.AppendLine("SISTEM KISITLARI NEDENIYLE SINIRLI TESTLER:");
            foreach (var item in restricted)
            {
                sb.AppendLine($"- {SafeCustomerNote(item)}");
            }
            sb.AppendLine();
        }

        // Deduplication happens after mapping to the customer text. Two findings with the same
        // note therefore print once, and at most eight lines print under the heading.
        var healthy = report.Findings
            .Where(x => x.RiskLevel == HardwareTestRiskLevel.Info)
            .Select(SafeCustomerNote)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (healthy.Count > 0)
        {
            sb.AppendLine("SORUN GORUNMEYEN ANA BILESENLER:");
            foreach (var item in healthy.Take(8))
            {
                sb.AppendLine($"- {item}");
            }
            sb.AppendLine();
        }

        // These two closing lines are always appended, whatever the findings are.
        sb.AppendLine("Servis onerisi: Bulgular servis kontrolu ve gerekirse tekrar test ile dogrulanmalidir.");
        sb.AppendLine("Not: Bu rapor log kayitlarindaki bulgulara gore hazirlanmistir; logda olmayan bir ariza varsayimi eklenmemistir.");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Null, empty or whitespace values give the fallback, and other values are trimmed, so "  A12
    /// " becomes "A12".
    /// </summary>
    private static string FirstVisible(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Three fixed lines come first, then up to three findings and three recommendations. The
    /// summary therefore has between three and nine lines, joined with the platform newline.
    /// </summary>
    private static string BuildExecutiveSummary(HardwareTestReport report)
    {
        var lines = new List<string>
        {
            $"Genel durum: {BuildExecutiveState(report)}",
            $"Teslim riski: {ToDisplayRisk(report.DeliveryRisk)}",
            $"Skor: {report.HealthScore}/100"
        };

        lines.AddRange(BuildKeyFindings(report).Take(3).Select(x => $"Bulgu: {x}"));
        lines.AddRange(BuildKeyRecommendations(report).Take(3).Select(x => $"Oneri: {x}"));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks run in order of precedence. A partial log wins even when critical findings exist. A
    /// report with only test-environment or OS-restricted findings still reads "Saglikli".
    /// </summary>
    private static string BuildExecutiveState(HardwareTestReport report)
    {
        if (HardwareTestReportExportService.IsPartialLog(report))
        {
            return "Kismi Log";
        }

        if (report.Findings.Any(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High))
        {
            return "Kritik Bulgu Var";
        }

        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.Medium))
        {
            return "Kontrol Gerekli";
        }

        return "Saglikli";
    }

    /// <summary>
    /// Returns titles in report order, not by severity, so a Medium title listed before a Critical
    /// one stays first. With no Critical, High or Medium findings, it falls back to every non-Info
    /// title. The query is lazy, so Any enumerates it once and the caller enumerates it again.
    /// </summary>
    private static IEnumerable<string> BuildKeyFindings(HardwareTestReport report)
    {
        var high = report.Findings
            .Where(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High or HardwareTestRiskLevel.Medium)
            .Select(x => x.Title);
        if (high.Any())
        {
            return high;
        }

        return report.Findings
            .Where(x => x.RiskLevel != HardwareTestRiskLevel.Info)
            .Select(x => x.Title);
    }

    /// <summary>
    /// Each knowledge match contributes its technician checks, then its retest advice. The
    /// recommendation notes come after all of these. Blanks are dropped, and Distinct keeps the
    /// first spelling among case-insensitive duplicates.
    /// </summary>
    private static IEnumerable<string> BuildKeyRecommendations(HardwareTestReport report)
    {
        return report.KnowledgeMatches
            .SelectMany(x => x.TechnicianChecks.Concat(x.RetestAdvice))
            .Concat(report.Recommendations.Select(x => x.TechnicianNote))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The sequence is materialized once, so the empty check and the loop do not run the filter
    /// twice, and an empty group writes no heading. Evidence and the check suggestion are indented
    /// two spaces under their title and written only when they have text.
    /// </summary>
    private static void AppendFindings(StringBuilder sb, string title, IEnumerable<HardwareTestFinding> findings)
    {
        var list = findings.ToList();
        if (list.Count == 0)
        {
            return;
        }

        sb.AppendLine(title + ":");
        foreach (var item in list)
        {
            sb.AppendLine($"- {item.Title}");
            if (!string.IsNullOrWhiteSpace(item.Evidence))
            {
                sb.AppendLine($"  Kanit: {item.Evidence}");
            }
            if (!string.IsNullOrWhiteSpace(item.TechnicianNote))
            {
                sb.AppendLine($"  Kontrol onerisi: {item.TechnicianNote}");
            }
        }
        sb.AppendLine();
    }

    /// <summary>
    /// An item is listed only if it has causes or checks, so an item with only risk notes is
    /// skipped. Each item prints at most five causes, five checks and three risk notes.
    /// </summary>
    private static void AppendKnowledge(StringBuilder sb, IEnumerable<HardwareFaultKnowledgeItem> knowledgeItems)
    {
        var relevant = knowledgeItems.Where(x => x.PossibleCauses.Count > 0 || x.TechnicianChecks.Count > 0).ToList();
        if (relevant.Count == 0)
        {
            return;
        }

        sb.AppendLine("MUHTEMEL NEDENLER VE KONTROL ADIMLARI:");
        foreach (var item in relevant)
        {
            sb.AppendLine($"- {item.KnowledgeId}");
            foreach (var cause in item.PossibleCauses.Take(5))
            {
                sb.AppendLine($"  Olası neden: {cause}");
            }
            foreach (var check in item.TechnicianChecks.Take(5))
            {
                sb.AppendLine($"  Kontrol: {check}");
            }
            foreach (var risk in item.RiskNotes.Take(3))
            {
                sb.AppendLine($"  Risk notu: {risk}");
            }
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Knowledge retest advice comes before the notes of test-environment findings. Those notes
    /// also appear under their own findings section. After case-insensitive deduplication, only the
    /// first eight entries are kept.
    /// </summary>
    private static void AppendRetestPlan(StringBuilder sb, HardwareTestReport report)
    {
        var advice = report.KnowledgeMatches
            .SelectMany(x => x.RetestAdvice)
            .Concat(report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment).Select(x => x.TechnicianNote))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
        if (advice.Count == 0)
        {
            return;
        }

        sb.AppendLine("TEKRAR TEST PLANI:");
        foreach (var item in advice)
        {
            sb.AppendLine($"- {item}");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// The default branch covers Low and any other enum value, matching the "Dusuk" fallback in
    /// ToDisplayRisk.
    /// </summary>
    private static void AppendSalesRiskNote(StringBuilder sb, HardwareTestReport report)
    {
        sb.AppendLine("SATIS / TESLIM ONCESI RISK NOTU:");
        sb.AppendLine(report.DeliveryRisk switch
        {
            HardwareTestDeliveryRisk.Critical => "- Teslim oncesi servis kontrolu ve tekrar test onerilir.",
            HardwareTestDeliveryRisk.High => "- Musteriye teslimden once ilgili bulgularin dogrulanmasi onerilir.",
            HardwareTestDeliveryRisk.Medium => "- Kismi veya ortam kaynakli belirsizlikler aciklanarak teslim degerlendirilmeli.",
            _ => "- Log bulgularina gore teslim riski dusuk gorunuyor."
        });
        sb.AppendLine();
    }

    /// <summary>
    /// The score bands are 85 and above, 65 to 84, and below 65, so a score of 70 gives the second
    /// sentence. BuildCustomerHealthText uses the same bands, and both must change together to keep
    /// the two reports consistent.
    /// </summary>
    private static string BuildHealthSentence(HardwareTestReport report)
    {
        if (report.HealthScore >= 85)
        {
            return "Test edilen ana alanlar genel olarak saglikli gorunuyor.";
        }

        if (report.HealthScore >= 65)
        {
            return "Bazi alanlarda kontrol veya tekrar test oneriliyor.";
        }

        return "Servis kontrolu gerektiren onemli bulgular var.";
    }

    /// <summary>
    /// This mirrors BuildHealthSentence with customer wording. The text for scores below 65 is
    /// identical in both.
    /// </summary>
    private static string BuildCustomerHealthText(HardwareTestReport report)
    {
        if (report.HealthScore >= 85)
        {
            return "Test edilen alanlar genel olarak iyi gorunuyor.";
        }

        if (report.HealthScore >= 65)
        {
            return "Bazi alanlarda servis kontrolu veya tekrar test oneriliyor.";
        }

        return "Servis kontrolu gerektiren onemli bulgular var.";
    }

    /// <summary>
    /// Any value not matched, including Low, is displayed as "Dusuk".
    /// </summary>
    private static string ToDisplayRisk(HardwareTestDeliveryRisk risk)
    {
        return risk switch
        {
            HardwareTestDeliveryRisk.Critical => "Kritik",
            HardwareTestDeliveryRisk.High => "Yuksek",
            HardwareTestDeliveryRisk.Medium => "Orta",
            _ => "Dusuk"
        };
    }

    /// <summary>
    /// When CustomerNote is blank, the finding's title is shown to the customer.
    /// </summary>
    private static string SafeCustomerNote(HardwareTestFinding finding)
    {
        return string.IsNullOrWhiteSpace(finding.CustomerNote) ? finding.Title : finding.CustomerNote;
    }
}
