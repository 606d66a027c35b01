/*
 * Turns a report's findings into a 0–100 health score, a delivery risk level and a joined reason
 * text. Score counts findings by risk level and subtracts weighted penalties from a base of 72. It
 * then adds a capped bonus for passing Info findings and fixed bonuses for specific pass rules,
 * and clamps the result. BuildDeliveryRisk maps the finding counts and the clamped score to a
 * level.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public sealed class HardwareTestRiskScoringService
{
    public HardwareTestRiskScore Score(HardwareTestReport report)
    {
        var score = 72;
        var reasons = new List<string>();

        var critical = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.Critical);
        var high = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.High);
        var medium = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.Medium);
        var osRestricted = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.OsRestricted);
        var testEnvironment = report.Findings.Count(x => x.RiskLevel == HardwareTestRiskLevel.TestEnvironment);
        // Passing Info findings whose RuleId starts with NOT_SUPPORTED_ are left out of the bonus
        // count.
        var infoPass = report.Findings.Count(x =>
            x.RiskLevel == HardwareTestRiskLevel.Info &&
            x.Status == HardwareTestStatus.Pass &&
            !x.RuleId.StartsWith("NOT_SUPPORTED_", StringComparison.OrdinalIgnoreCase));
        var informationalOnly = report.Findings.Count(x =>
            x.RiskLevel == HardwareTestRiskLevel.Info &&
            x.Status != HardwareTestStatus.Pass);
        var isPartial = HardwareTestReportExportService.IsPartialLog(report);

        score -= critical * 35;
        score -= high * 24;
        score -= medium * 12;
        score -= osRestricted * 2;
        score -= testEnvironment * 4;
        // Each passing Info finding adds 4, capped at 20, so five or more give the same bonus.
        // Example: one High finding and three passing Info findings give 72 − 24 + 12 = 60.
        score += Math.Min(20, infoPass * 4);

        // These bonuses stack with the infoPass bonus, because the same findings count in both; a
        // passing CPU_RAM_PASS Info finding adds 4 + 5.
        if (HasPositiveRule(report, "CPU_RAM_PASS"))
        {
            score += 5;
        }

        if (HasPositiveRule(report, "STORAGE_PASS"))
        {
            score += 5;
        }

        if (HasPositiveRule(report, "WIFI_PASS"))
        {
            score += 3;
        }

        if (HasPositiveRule(report, "SENSOR_INVENTORY_PASS"))
        {
            score += 2;
        }

        if (isPartial)
        {
            score -= 10;
        }

        // Clamping comes after all adjustments. Two Critical findings give 72 − 70 = 2, which
        // stays 2, and any larger penalty total ends at 0.
        score = Math.Clamp(score, 0, 100);

        // Reasons are added in a fixed order and depend only on the counts, not on the score.
        if (critical > 0)
        {
            reasons.Add("Kritik risk seviyesinde bulgu var.");
        }

        if (high > 0)
        {
            reasons.Add("Yuksek risk seviyesinde servis kontrolu gerektiren bulgu var.");
        }

        if (medium > 0)
        {
            reasons.Add("Orta riskli bulgular tekrar dogrulama gerektiriyor.");
        }

        if (testEnvironment > 0)
        {
            reasons.Add("Test ortami, kullanici onayi veya tekrar test eksikleri kesin ariza karari vermeyi sinirlar.");
        }

        if (osRestricted > 0)
        {
            reasons.Add("Android/uygulama izin veya OS kisitlari donanim arizasi gibi yorumlanmadi.");
        }

        if (informationalOnly > 0)
        {
            reasons.Add("Bilgi/kabiliyet satirlari PASS yerine on bilgi olarak degerlendirildi.");
        }

        if (isPartial)
        {
            reasons.Add("Log kismi oldugu icin guven puani dusuruldu.");
        }

        if (infoPass > 0)
        {
            reasons.Add("Basarili canli testler genel saglik skorunu destekliyor.");
        }

        return new HardwareTestRiskScore
        {
            OverallHealthScore = score,
            DeliveryRisk = BuildDeliveryRisk(score, critical, high, medium, isPartial),
            RiskReasonSummary = reasons.Count == 0
                ? "Logda belirgin risk bulgusu uretilmedi."
                : string.Join(" ", reasons)
        };
    }

    /// <summary>
    /// Checks run from most to least severe. A score of 60 with no High or Critical findings is
    /// Medium because 60 &lt; 78, and a full log scoring 78 or more with no Medium findings is Low.
    /// </summary>
    private static HardwareTestDeliveryRisk BuildDeliveryRisk(
        int score,
        int critical,
        int high,
        int medium,
        bool isPartial)
    {
        if (critical > 0 || score < 40)
        {
            return HardwareTestDeliveryRisk.Critical;
        }

        if (high > 0 || score < 60)
        {
            return HardwareTestDeliveryRisk.High;
        }

        // A partial log is never rated Low, whatever its score.
        if (medium > 0 || isPartial || score < 78)
        {
            return HardwareTestDeliveryRisk.Medium;
        }

        return HardwareTestDeliveryRisk.Low;
    }

    /// <summary>
    /// Matches only Info findings with Pass status whose RuleId equals the given id, ignoring case.
    /// </summary>
    private static bool HasPositiveRule(HardwareTestReport report, string ruleId)
    {
        return report.Findings.Any(x =>
            x.RiskLevel == HardwareTestRiskLevel.Info &&
            x.Status == HardwareTestStatus.Pass &&
            x.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase));
    }
}
