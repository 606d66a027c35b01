/*
 * Turns a HardwareTestReport into plain-text, HTML and JSON report files under a fixed folder tree
 * in the machine-wide application data directory. Each Export method creates the folders, picks a
 * target path and writes the text from the matching Build method. Unless the caller passes its own
 * path, the file name comes from BuildBaseFileName. The Build methods reload the report settings
 * on every call. Those settings control the company header, service contact lines, hash output,
 * signature boxes and whether a transfer summary is included. Device model and serial are resolved
 * through a fallback chain: report fields, then raw log header lines, then the source file name.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class HardwareTestReportExportService
{
    /// <summary>
    /// Shared by all three Build methods, each of which calls Load again, so settings changed
    /// between exports take effect on the next report without recreating this service.
    /// </summary>
    private readonly HardwareTestReportSettingsService _settingsService = new();

    /// <summary>
    /// Root of every default output path; the per-format folders below are derived from it on each
    /// access rather than stored.
    /// </summary>
    public string ReportFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "HardwareTestLogs",
        "Reports");

    public string HtmlFolder => Path.Combine(ReportFolder, "Html");

    public string TxtFolder => Path.Combine(ReportFolder, "Txt");

    public string JsonFolder => Path.Combine(ReportFolder, "Json");

    public string PdfFolder => Path.Combine(ReportFolder, "Pdf");

    public string IndexFolder => Path.Combine(ReportFolder, "Index");

    public string ExportTxt(HardwareTestReport report, string? targetPath = null)
    {
        // Runs even when a targetPath is supplied, so the default folder tree always exists after
        // any export; the caller's own directory is not created here.
        EnsureReportFolders();

        // A null, empty or whitespace targetPath falls back to the Txt folder with a generated
        // name; otherwise the caller's path is used as given and an existing file there is
        // overwritten.
        var path = string.IsNullOrWhiteSpace(targetPath)
            ? Path.Combine(TxtFolder, BuildBaseFileName(report) + ".txt")
            : targetPath;

        File.WriteAllText(path, BuildTxt(report), Encoding.UTF8);
        return path;
    }

    public string ExportHtml(HardwareTestReport report, string? targetPath = null)
    {
        EnsureReportFolders();

        var path = string.IsNullOrWhiteSpace(targetPath)
            ? Path.Combine(HtmlFolder, BuildBaseFileName(report) + ".html")
            : targetPath;

        File.WriteAllText(path, BuildHtml(report), Encoding.UTF8);
        return path;
    }

    public string ExportJson(
        HardwareTestReport report,
        HardwareTestTransferSummary? transferSummary = null,
        string? targetPath = null)
    {
        EnsureReportFolders();

        var path = string.IsNullOrWhiteSpace(targetPath)
            ? Path.Combine(JsonFolder, BuildBaseFileName(report) + ".json")
            : targetPath;

        // Indented output for readability; null members are dropped, which removes TransferSummary
        // entirely when it is null or disabled in settings.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        var json = JsonSerializer.Serialize(BuildJsonSummary(report, transferSummary), options);
        File.WriteAllText(path, json, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing for a folder that already exists and creates missing
    /// parents, so this can be called before every export.
    /// </summary>
    public void EnsureReportFolders()
    {
        Directory.CreateDirectory(HtmlFolder);
        Directory.CreateDirectory(TxtFolder);
        Directory.CreateDirectory(JsonFolder);
        Directory.CreateDirectory(PdfFolder);
        Directory.CreateDirectory(IndexFolder);
    }

    public string BuildTxt(HardwareTestReport report)
    {
        var settings = _settingsService.Load();
        var sb = new StringBuilder();

        // A blank company name goes through Safe and becomes "unknown", which ToUpperInvariant
        // turns into "UNKNOWN" in the heading.
        sb.AppendLine(Safe(settings.CompanyName).ToUpperInvariant() + " DONANIM TEST RAPORU");
        AppendServiceInfo(sb, settings);
        sb.AppendLine("Olusturma: " + report.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("Cihaz Modeli: " + Safe(ExtractDeviceModel(report)));
        sb.AppendLine("Cihaz Seri: " + Safe(ExtractDeviceSerial(report)));
        sb.AppendLine("Kaynak Log: " + Safe(report.SourceFilePath));

        // The text report prints the full hash, while the HTML report shows only the first 10
        // characters through ShortHash.
        if (settings.IncludeRawLogHash)
        {
            sb.AppendLine("Raw Log Hash: " + Safe(report.RawLogHash));
        }

        sb.AppendLine("Genel Saglik Skoru: " + report.HealthScore + "/100");
        sb.AppendLine("Teslim Riski: " + report.DeliveryRisk);
        sb.AppendLine("Risk Gerekcesi: " + Safe(report.RiskReasonSummary));

        // Partial detection is based only on the source path, not on the log content; see
        // IsPartialLog.
        if (IsPartialLog(report))
        {
            sb.AppendLine("Not: Bu rapor kismi log uzerinden olusturulmustur.");
        }

        sb.AppendLine(new string('=', 72));
        if (!string.IsNullOrWhiteSpace(report.ExecutiveSummary))
        {
            sb.AppendLine("EXECUTIVE SUMMARY");
            sb.AppendLine(report.ExecutiveSummary);
            sb.AppendLine();
        }

        // Sections appear in fixed order from most to least severe, and AppendRiskSection writes
        // nothing for an empty group, so headings only show when they have findings. Critical and
        // High share one section.
        AppendRiskSection(
            sb,
            "KRITIK / YUKSEK BULGULAR",
            report.Findings.Where(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High));

        AppendRiskSection(
            sb,
            "ORTA RISK BULGULAR",
            report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.Medium));

        AppendRiskSection(
            sb,
            "ANDROID / OS KISITLARI",
            report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted));

        AppendRiskSection(
            sb,
            "TEST ORTAMI EKSIKLERI",
            report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment));

        // Healthy components are capped at the first 20 in report order to keep the text short;
        // the problem sections are not capped.
        AppendRiskSection(
            sb,
            "SAGLIKLI BILESENLER",
            report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.Info).Take(20));

        // Adds up to 12 distinct check steps taken from knowledge matches, placed after the
        // finding sections and before the free-text assessments.
        AppendKnowledgeChecks(sb, report);

        sb.AppendLine(new string('-', 72));
        sb.AppendLine("TEKNISYEN DEGERLENDIRMESI");
        // Technician and customer texts are written as stored, with no Safe fallback, so a null
        // value yields an empty line under the heading.
        sb.AppendLine(report.TechnicianReportText);
        sb.AppendLine();

        sb.AppendLine(new string('-', 72));
        sb.AppendLine("MUSTERI RAPORU");
        sb.AppendLine(report.CustomerReportText);
        sb.AppendLine();

        sb.AppendLine("Alt bilgi: " + Safe(settings.FooterNote));

        return sb.ToString();
    }

    public string BuildHtml(HardwareTestReport report)
    {
        // Same settings source as BuildTxt. Every value taken from the report or settings is
        // passed through Enc before it enters the markup.
        var settings = _settingsService.Load();
        var html = new StringBuilder();

        html.AppendLine("<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\">");
        html.AppendLine("<title>" + Enc(Safe(settings.CompanyName)) + " Donanım Test Raporu</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;color:#172033;margin:0;background:#eef2f7;line-height:1.45}");
        html.AppendLine("main{max-width:1080px;margin:24px auto;background:white;border:1px solid #d7dee8;padding:30px}");
        html.AppendLine("h1{font-size:28px;margin:0} h2{font-size:18px;margin:26px 0 10px;border-bottom:1px solid #d7dee8;padding-bottom:7px}");
        html.AppendLine(".meta{color:#526274;margin:8px 0 18px}.notice{background:#fff7ed;border:1px solid #fed7aa;padding:10px;margin:12px 0}.grid{display:grid;grid-template-columns:repeat(4,1fr);gap:10px}");
        html.AppendLine(".card{border:1px solid #d7dee8;padding:12px;background:#f8fafc}.score{font-size:30px;font-weight:700}.risk{font-size:22px;font-weight:700}.finding{border-left:4px solid #2563eb;padding:10px 12px;margin:10px 0;background:#f8fafc}");
        html.AppendLine(".critical{border-left-color:#dc2626}.warn{border-left-color:#f97316}.ok{border-left-color:#16a34a} pre{white-space:pre-wrap;background:#f8fafc;border:1px solid #d7dee8;padding:14px;overflow:auto}");
        html.AppendLine(".brand{display:flex;justify-content:space-between;gap:18px;align-items:flex-start}.svc{font-size:13px;color:#475569;text-align:right}.checks li{margin:4px 0}");
        html.AppendLine(".sign{display:grid;grid-template-columns:1fr 1fr;gap:28px;margin-top:26px}.sigbox{height:70px;border-top:1px solid #94a3b8;padding-top:8px;color:#64748b}.footer{font-size:12px;color:#64748b;margin-top:24px}@media print{body{background:white}main{margin:0;border:0}.no-print{display:none}}");
        html.AppendLine("</style></head><body><main>");

        // BuildHtmlServiceInfo already encodes each value and joins them with <br>, so its result
        // is inserted without a second Enc.
        html.AppendLine("<div class=\"brand\"><div><h1>" + Enc(Safe(settings.CompanyName)) + " Donanım Test Raporu</h1></div><div class=\"svc\">" + BuildHtmlServiceInfo(settings) + "</div></div>");
        // Empty when hashes are disabled; otherwise a separator plus the 10-character short form,
        // or "nohash" when the report has none.
        var hash = settings.IncludeRawLogHash ? " | Hash: " + Enc(ShortHash(report.RawLogHash)) : string.Empty;
        // Only the file name of the source log is shown here, whereas the text and JSON outputs
        // carry the full path.
        html.AppendLine("<div class=\"meta\">Rapor tarihi: " + Enc(report.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")) + " | Cihaz: " + Enc(ExtractDeviceModel(report)) + " | Seri: " + Enc(ExtractDeviceSerial(report)) + " | Kaynak: " + Enc(Path.GetFileName(report.SourceFilePath)) + hash + "</div>");

        if (IsPartialLog(report))
        {
            html.AppendLine("<div class=\"notice\">Bu rapor kısmi log üzerinden oluşturulmuştur. Test tamamlanmamış olabilir; sonuçlar servis değerlendirme desteği olarak yorumlanmalıdır.</div>");
        }

        // GetValueOrDefault yields 0 for a status that never occurred, so the PASS and FAIL cards
        // always render a number.
        html.AppendLine("<div class=\"grid\"><div class=\"card\"><strong>Health Score</strong><br><span class=\"score\">" + report.HealthScore + "/100</span></div><div class=\"card\"><strong>Teslim Riski</strong><br><span class=\"risk\">" + Enc(report.DeliveryRisk.ToString()) + "</span></div><div class=\"card\"><strong>PASS</strong><br>" + report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Pass) + "</div><div class=\"card\"><strong>FAIL</strong><br>" + report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Fail) + "</div></div>");
        if (!string.IsNullOrWhiteSpace(report.RiskReasonSummary))
        {
            html.AppendLine("<div class=\"notice\">" + Enc(report.RiskReasonSummary) + "</div>");
        }

        if (!string.IsNullOrWhiteSpace(report.ExecutiveSummary))
        {
            html.AppendLine("<h2>Executive Summary</h2><pre>" + Enc(report.ExecutiveSummary) + "</pre>");
        }

        // The summary grid repeats PASS and FAIL beside the OS-restricted and retest counts, which
        // come from RiskCounts rather than StatusCounts.
        html.AppendLine("<h2>Risk Özeti</h2><div class=\"grid\">");
        html.AppendLine(BuildCountCard("PASS", report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Pass)));
        html.AppendLine(BuildCountCard("FAIL", report.StatusCounts.GetValueOrDefault(HardwareTestStatus.Fail)));
        html.AppendLine(BuildCountCard("OS Kısıtı", report.RiskCounts.GetValueOrDefault(HardwareTestRiskLevel.OsRestricted)));
        html.AppendLine(BuildCountCard("Tekrar Test", report.RiskCounts.GetValueOrDefault(HardwareTestRiskLevel.TestEnvironment)));
        html.AppendLine("</div>");

        // The HTML version has no Medium-risk section; Medium findings appear in the text report
        // and the JSON Findings list only.
        AppendHtmlFindings(html, "Kritik Bulgular", report.Findings.Where(x => x.RiskLevel is HardwareTestRiskLevel.Critical or HardwareTestRiskLevel.High), "critical");
        AppendHtmlFindings(html, "Android / OS Kısıtları", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted), "warn");
        AppendHtmlFindings(html, "Test Ortamı Eksikleri", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment), "warn");
        AppendHtmlFindings(html, "Sağlıklı Bileşenler", report.Findings.Where(x => x.RiskLevel == HardwareTestRiskLevel.Info).Take(20), "ok");
        AppendHtmlKnowledge(html, report);

        html.AppendLine("<h2>Teknisyen Değerlendirmesi</h2><pre>" + Enc(report.TechnicianReportText) + "</pre>");
        html.AppendLine("<h2>Müşteriye Sade Açıklama</h2><pre>" + Enc(report.CustomerReportText) + "</pre>");
        // Three empty lines inside the pre block leave writable space for handwritten service
        // notes on a printout.
        html.AppendLine("<h2>Servis Notları</h2><pre>\n\n\n</pre>");
        // Emits nothing when both signature settings are off.
        AppendSignatureBlock(html, settings);
        html.AppendLine("<div class=\"footer\">" + Enc(Safe(settings.FooterNote)) + " Logda olmayan bulgu eklenmemiştir.</div>");
        html.AppendLine("</main></body></html>");

        return html.ToString();
    }

    public object BuildJsonSummary(
        HardwareTestReport report,
        HardwareTestTransferSummary? transferSummary = null)
    {
        var settings = _settingsService.Load();
        // An anonymous object, so property names become JSON keys. HealthScore, DeliveryRisk,
        // RiskReasonSummary, CreatedAt and AppVersion appear both inside Report and at the top
        // level. Enum-keyed dictionaries are re-keyed by enum name so they serialize as plain
        // string-keyed objects. TransferSummary is kept only when the setting allows it, and the
        // whole loaded settings object is embedded.
        return new
        {
            Report = new
            {
                report.CreatedAt,
                report.AppVersion,
                report.HealthScore,
                DeliveryRisk = report.DeliveryRisk.ToString(),
                report.RiskReasonSummary,
                OverallRisk = GetOverallRisk(report).ToString()
            },
            Device = new
            {
                DeviceModel = ExtractDeviceModel(report),
                DeviceSerial = ExtractDeviceSerial(report)
            },
            Source = new
            {
                SourceLogPath = report.SourceFilePath,
                Hash = report.RawLogHash,
                PartialLog = IsPartialLog(report)
            },
            TransferSummary = settings.IncludeTransferSummary ? transferSummary : null,
            StatusCounts = report.StatusCounts.ToDictionary(x => x.Key.ToString(), x => x.Value),
            RiskCounts = report.RiskCounts.ToDictionary(x => x.Key.ToString(), x => x.Value),
            report.KnowledgeMatches,
            report.HealthScore,
            DeliveryRisk = report.DeliveryRisk.ToString(),
            report.RiskReasonSummary,
            Settings = settings,
            report.Findings,
            CategoryCounts = report.CategoryCounts.ToDictionary(x => x.Key.ToString(), x => x.Value),
            report.Recommendations,
            report.ExecutiveSummary,
            report.TechnicianReportText,
            report.CustomerReportText,
            report.RawLogHash,
            ReportCreatedAt = report.CreatedAt,
            AppVersion = report.AppVersion
        };
    }

    public string BuildBaseFileName(HardwareTestReport report)
    {
        // Uses the current local clock to the millisecond, not report.CreatedAt, so exporting the
        // same report twice gives two different names.
        var created = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var model = MakeSafeFilePart(ExtractDeviceModel(report));
        var serial = MakeSafeFilePart(ExtractDeviceSerial(report));
        var hashPart = ShortHash(report.RawLogHash);
        var risk = GetOverallRisk(report).ToString();

        // Example: model "M", serial "S", a Critical finding and hash "0123456789abcdef" give
        // hardware-report-<stamp>-M-S-Critical-0123456789.
        return $"hardware-report-{created}-{model}-{serial}-{risk}-{hashPart}";
    }

    /// <summary>
    /// Checks run in a fixed precedence, and the first level found wins. TestEnvironment ranks
    /// above OsRestricted: findings of only those two kinds give TestEnvironment. No findings, or
    /// only Info findings, give Info.
    /// </summary>
    public static HardwareTestRiskLevel GetOverallRisk(HardwareTestReport report)
    {
        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.Critical)) return HardwareTestRiskLevel.Critical;
        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.High)) return HardwareTestRiskLevel.High;
        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.Medium)) return HardwareTestRiskLevel.Medium;
        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment)) return HardwareTestRiskLevel.TestEnvironment;
        if (report.Findings.Any(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted)) return HardwareTestRiskLevel.OsRestricted;
        return HardwareTestRiskLevel.Info;
    }

    public static bool IsPartialLog(HardwareTestReport report)
    {
        // Needs a folder named Partial with separators on both sides, in any case.
        // "C:\Logs\partial\x.log" matches, but a file merely named "Partial.log" does not.
        return report.SourceFilePath.Contains("\\Partial\\", StringComparison.OrdinalIgnoreCase) ||
               report.SourceFilePath.Contains("/Partial/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolution order: the report's own field, then a "# DeviceSerial=" header in the first 30
    /// log lines, then the source file name. "unknown" is returned when all of these fail.
    /// </summary>
    public static string ExtractDeviceSerial(HardwareTestReport report)
    {
        if (!string.IsNullOrWhiteSpace(report.DeviceSerial))
        {
            return report.DeviceSerial;
        }

        var fromRaw = ExtractRawHeader(report.RawLog, "DeviceSerial");
        if (!string.IsNullOrWhiteSpace(fromRaw))
        {
            return fromRaw;
        }

        var fileName = Path.GetFileNameWithoutExtension(report.SourceFilePath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "unknown";
        }

        // Taking "hardware-test-p0-p1-p2-M-S-p5" as an example, splitting on '-' gives 8 parts and
        // parts[^2] is "S". With at least 4 parts the second-to-last is used; fewer give
        // "unknown".
        var parts = fileName.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 6)
        {
            return parts[^2];
        }

        return parts.Length >= 4
            ? parts[^2]
            : "unknown";
    }

    /// <summary>
    /// Same fallback order as ExtractDeviceSerial, but the file-name step requires the
    /// "hardware-test-" prefix.
    /// </summary>
    public static string ExtractDeviceModel(HardwareTestReport report)
    {
        if (!string.IsNullOrWhiteSpace(report.DeviceModel))
        {
            return report.DeviceModel;
        }

        var fromRaw = ExtractRawHeader(report.RawLog, "DeviceModel");
        if (!string.IsNullOrWhiteSpace(fromRaw))
        {
            return fromRaw;
        }

        var fileName = Path.GetFileNameWithoutExtension(report.SourceFilePath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "unknown";
        }

        const string prefix = "hardware-test-";
        if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return "unknown";
        }

        // After the prefix, "p0-p1-p2-M-S-p5" splits into 6 parts and parts[3] is "M". Fewer than
        // 6 parts, or a missing prefix, give "unknown".
        var parts = fileName[prefix.Length..]
            .Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return parts.Length >= 6
            ? parts[3]
            : "unknown";
    }

    /// <summary>
    /// Returns the trimmed value of the first matching "# name=value" line, or an empty string when
    /// the log is blank or no line matches.
    /// </summary>
    private static string ExtractRawHeader(string rawLog, string name)
    {
        if (string.IsNullOrWhiteSpace(rawLog))
        {
            return string.Empty;
        }

        var prefix = "# " + name + "=";
        // Carriage returns are stripped so CRLF logs split cleanly on '\n'. Only the first 30
        // lines are scanned, so a header placed later is ignored.
        foreach (var line in rawLog.Replace("\r", string.Empty).Split('\n').Take(30))
        {
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return line[prefix.Length..].Trim();
            }
        }

        return string.Empty;
    }

    private static void AppendRiskSection(StringBuilder sb, string title, IEnumerable<HardwareTestFinding> findings)
    {
        // Materialized once so the emptiness check and the loop do not enumerate the deferred
        // query twice.
        var list = findings.ToList();
        if (list.Count == 0)
        {
            return;
        }

        sb.AppendLine(title);
        foreach (var item in list)
        {
            sb.AppendLine("- " + item.Title);
            if (!string.IsNullOrWhiteSpace(item.TechnicianNote))
            {
                sb.AppendLine("  Kontrol onerisi: " + item.TechnicianNote);
            }
        }

        sb.AppendLine();
    }

    private static void AppendKnowledgeChecks(StringBuilder sb, HardwareTestReport report)
    {
        // Flattens technician checks from all knowledge matches and drops blank entries.
        // Case-insensitive duplicates keep their first occurrence, and the list stops at 12 items.
        var checks = report.KnowledgeMatches
            .SelectMany(x => x.TechnicianChecks)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        if (checks.Count == 0)
        {
            return;
        }

        sb.AppendLine("KONTROL ADIMLARI");
        foreach (var check in checks)
        {
            sb.AppendLine("- " + check);
        }

        sb.AppendLine();
    }

    private static void AppendHtmlFindings(StringBuilder html, string title, IEnumerable<HardwareTestFinding> findings, string cssClass)
    {
        var list = findings.ToList();
        if (list.Count == 0)
        {
            return;
        }

        html.AppendLine("<h2>" + Enc(title) + "</h2>");
        foreach (var item in list)
        {
            // The cssClass picks the left-border colour defined in the stylesheet: critical red,
            // warn orange, ok green.
            html.AppendLine("<div class=\"finding " + cssClass + "\"><strong>" + Enc(item.Title) + "</strong><br>");
            html.AppendLine("Risk: " + Enc(item.RiskLevel.ToString()) + " | Kategori: " + Enc(item.Category.ToString()) + "<br>");
            html.AppendLine("<small>" + Enc(item.TechnicianNote) + "</small></div>");
        }
    }

    private static void AppendHtmlKnowledge(StringBuilder html, HardwareTestReport report)
    {
        // Same selection as AppendKnowledgeChecks, so the text and HTML reports list the same
        // steps in the same order.
        var checks = report.KnowledgeMatches
            .SelectMany(x => x.TechnicianChecks)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();

        if (checks.Count == 0)
        {
            return;
        }

        html.AppendLine("<h2>Kontrol Adımları</h2><ul class=\"checks\">");
        foreach (var check in checks)
        {
            html.AppendLine("<li>" + Enc(check) + "</li>");
        }

        html.AppendLine("</ul>");
    }

    /// <summary>
    /// Each contact line is written only when its setting is non-blank; text output needs no
    /// encoding.
    /// </summary>
    private static void AppendServiceInfo(StringBuilder sb, HardwareTestReportSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.TechnicianName))
        {
            sb.AppendLine("Teknisyen: " + settings.TechnicianName);
        }

        if (!string.IsNullOrWhiteSpace(settings.ServicePhone))
        {
            sb.AppendLine("Telefon: " + settings.ServicePhone);
        }

        if (!string.IsNullOrWhiteSpace(settings.ServiceAddress))
        {
            sb.AppendLine("Adres: " + settings.ServiceAddress);
        }
    }

    private static string BuildHtmlServiceInfo(HardwareTestReportSettings settings)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(settings.TechnicianName))
        {
            parts.Add("Teknisyen: " + Enc(settings.TechnicianName));
        }

        if (!string.IsNullOrWhiteSpace(settings.ServicePhone))
        {
            parts.Add("Telefon: " + Enc(settings.ServicePhone));
        }

        if (!string.IsNullOrWhiteSpace(settings.ServiceAddress))
        {
            parts.Add("Adres: " + Enc(settings.ServiceAddress));
        }

        // With no contact details configured, a fixed hint is shown instead of an empty box.
        return parts.Count > 0
            ? string.Join("<br>", parts)
            : "Servis bilgisi ayarlardan düzenlenebilir.";
    }

    /// <summary>
    /// Boxes are collected first so the grid wrapper is written only when at least one signature is
    /// enabled.
    /// </summary>
    private static void AppendSignatureBlock(StringBuilder html, HardwareTestReportSettings settings)
    {
        var blocks = new List<string>();
        if (settings.ShowCustomerSignature)
        {
            blocks.Add("<div class=\"sigbox\">Müşteri onay / imza</div>");
        }

        if (settings.ShowTechnicianSignature)
        {
            blocks.Add("<div class=\"sigbox\">Teknisyen imza</div>");
        }

        if (blocks.Count > 0)
        {
            html.AppendLine("<div class=\"sign\">" + string.Join(string.Empty, blocks) + "</div>");
        }
    }

    /// <summary>
    /// The count is an int appended directly; only the title needs encoding.
    /// </summary>
    private static string BuildCountCard(string title, int value)
    {
        return "<div class=\"card\"><strong>" + Enc(title) + "</strong><br>" + value + "</div>";
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so callers may pass nullable report fields.
    /// </summary>
    private static string Enc(string value)
    {
        return WebUtility.HtmlEncode(value ?? string.Empty);
    }

    private static string ShortHash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
        {
            return "nohash";
        }

        // Hashes longer than 10 characters are truncated to their first 10, and shorter ones are
        // returned whole. A blank hash becomes "nohash" so file names and HTML never get an empty
        // segment.
        return hash.Length > 10
            ? hash[..10]
            : hash;
    }

    private static string MakeSafeFilePart(string value)
    {
        // The set of invalid characters depends on the running platform. Each one is replaced by
        // '_' after Safe has trimmed the value and mapped a blank one to "unknown".
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(Safe(value)
            .Select(ch => invalid.Contains(ch) ? '_' : ch)
            .ToArray());

        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    private static string Safe(string? value)
    {
        // Used wherever a blank value would leave a gap in a heading or file name: null or
        // whitespace becomes "unknown", and anything else is trimmed.
        return string.IsNullOrWhiteSpace(value)
            ? "unknown"
            : value.Trim();
    }
}
