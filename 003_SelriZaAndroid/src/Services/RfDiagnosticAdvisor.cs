/*
 * Scores a parsed RF test summary by starting at 100 and subtracting fixed penalties.
 * Summary-level checks (SIM, operator, baseband, cell count, registered cells) run first. Per-cell
 * signal checks follow, applied only to registered LTE/NR cells. The score is then clamped to
 * 0..100, mapped to a status label, and the first recorded issue becomes the summary line. Issue,
 * recommendation and evidence lists drop exact duplicates. Every failed check still subtracts its
 * penalty, so weak metrics repeated across cells keep lowering the score.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class RfDiagnosticAdvisor
{
    /// <summary>
    /// RF test özetine göre muhtemel sorunları ve önerileri üretir.
    /// Kesin teşhis üretmez; rastgele yaratılmaz.
    /// Tüm sorunlar RF özetindeki verilere dayanır.
    /// </summary>
    public RfDiagnosticResult? Evaluate(RfTestSummary? summary)
    {
        if (summary == null)
        {
            return null;
        }

        // Every penalty below is subtracted from this starting value of 100.
        var result = new RfDiagnosticResult
        {
            Score = 100
        };

        // Cells whose Registered flag is not true, or whose Rat is anything other than LTE or NR
        // (case-insensitive), get no per-cell analysis.
        var registeredCells = summary.Cells
            .Where(x => x.Registered == true)
            .Where(x => string.Equals(x.Rat, "LTE", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Rat, "NR", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // ---- GENEL RF DURUMU ----

        // SIM durumu
        if (!IsReadyState(summary.SimState))
        {
            result.Score -= 30;
            AddIssue(result,
                "SIM okunamiyor veya hazir degil.",
                "SIM okuyucu / SIM hatti / kart kaynagi kontrol edilmeli.",
                $"SIM={Safe(summary.SimState)}");
        }

        // Operatör
        if (IsMissing(summary.OperatorName))
        {
            result.Score -= 25;
            AddIssue(result,
                "Operatör bilgisi alinmadi.",
                "Sebeke kayit durumu ve operatör bilgisi kontrol edilmeli.",
                $"Operator={Safe(summary.OperatorName)}");
        }

        // Baseband
        if (IsMissing(summary.BasebandVersion) ||
            summary.BasebandVersion.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
        {
            // IsMissing runs first, so Contains is never reached on null. The Contains test
            // catches values that merely include "unavailable", which IsMissing's exact comparison
            // misses.
            result.Score -= 35;
            AddIssue(result,
                "Baseband bilgisi alinmadi.",
                "Baseband/modem firmware veya modem/RF kati kontrol edilmeli.",
                $"Baseband={Safe(summary.BasebandVersion)}");
        }

        // Hücre sayısı
        if (!TryParseInt(summary.CellCount, out var parsedCellCount))
        {
            // A non-numeric or blank CellCount falls back to the number of parsed cell blocks.
            parsedCellCount = summary.Cells.Count;
        }

        // Both conditions must hold. A reported CellCount of "3" with no parsed cells adds no
        // penalty, and neither does a count of 0 with parsed cells present.
        if (parsedCellCount <= 0 && summary.Cells.Count == 0)
        {
            result.Score -= 25;
            AddIssue(result,
                "Hucre bilgisi bulunamadi.",
                "RF ön uç, anten hatti, radio state ve servis durumu kontrol edilmeli.",
                "CellCount=0");
        }

        // Kayıtlı hücre kontrolü
        if (registeredCells.Count == 0)
        {
            // Independent of the cell-count check, so a summary with no cells loses 25 + 20 = 45
            // here.
            result.Score -= 20;
            AddIssue(result,
                "Kayitli LTE/NR hucre bulunamadi.",
                "RF ön uç, anten hatti, baseband/radio state kontrol edilmeli.",
                "Registered LTE/NR=0");
        }

        // ---- HÜCRE BAZLI RF ANALİZİ ----

        foreach (var cell in registeredCells)
        {
            // Each registered cell applies its own penalties, so several weak cells can drive the
            // score below zero before the clamp.
            EvaluateCellSignal(result, cell);
        }

        // Example: SIM, operator and baseband all missing gives 100 - 30 - 25 - 35 = 10, and no
        // cells then takes it to -35, which clamps to 0.
        result.Score = Math.Clamp(result.Score, 0, 100);
        result.OverallStatus = BuildStatus(result.Score);
        result.Summary = BuildSummary(result);

        return result;
    }

    /// <summary>Tek bir hücre için sinyal metriklerini analiz eder</summary>
    private void EvaluateCellSignal(RfDiagnosticResult result, RfCellSummary cell)
    {
        // Safe turns a blank RAT or band into "-" in the issue and evidence texts.
        string rat = Safe(cell.Rat);
        string band = Safe(cell.Band);

        // RSRP kontrolü
        if (TryParseSignal(cell.Rsrp, out var rsrp))
        {
            // Below -110 is an issue costing 20. From -110 to -100 inclusive costs 10 and adds
            // evidence only. Example: -105 yields "LTE B3 RSRP=-105 dBm" for Rat "LTE" and Band
            // "B3". Unparseable values, including decimals such as "-98.5", are skipped with no
            // penalty.
            if (rsrp < -110)
            {
                result.Score -= 20;
                AddIssue(result,
                    $"{rat} sinyali cok zayif.",
                    BuildAntennaRecommendation(cell),
                    $"{rat} {band} RSRP={rsrp} dBm");
            }
            else if (rsrp <= -100)
            {
                result.Score -= 10;
                AddEvidence(result, $"{rat} {band} RSRP={rsrp} dBm");
            }
        }

        // RSRQ kontrolü
        if (TryParseSignal(cell.Rsrq, out var rsrq))
        {
            // Below -15 is an issue costing 10. From -15 to -11 inclusive costs 5 as evidence
            // only.
            if (rsrq < -15)
            {
                result.Score -= 10;
                AddIssue(result,
                    $"{rat} kalite degeri zayif.",
                    BuildBandRecommendation(cell),
                    $"{rat} {band} RSRQ={rsrq} dB");
            }
            else if (rsrq <= -11)
            {
                result.Score -= 5;
                AddEvidence(result, $"{rat} {band} RSRQ={rsrq} dB");
            }
        }

        // SINR kontrolü
        if (TryParseSignal(cell.Sinr, out var sinr))
        {
            // A negative SINR is an issue costing 10. From 0 to 12 inclusive costs 5 as evidence
            // only. Above 12 adds nothing.
            if (sinr < 0)
            {
                result.Score -= 10;
                AddIssue(result,
                    $"{rat} SINR degeri kotu.",
                    BuildBandRecommendation(cell),
                    $"{rat} {band} SINR={sinr} dB");
            }
            else if (sinr <= 12)
            {
                result.Score -= 5;
                AddEvidence(result, $"{rat} {band} SINR={sinr} dB");
            }
        }

        // RSSI kontrolü
        if (TryParseSignal(cell.Rssi, out var rssi))
        {
            // Below -95 is an issue costing 10. From -95 to -85 inclusive costs 5 as evidence
            // only.
            if (rssi < -95)
            {
                result.Score -= 10;
                AddIssue(result,
                    $"{rat} RSSI degeri zayif.",
                    BuildAntennaRecommendation(cell),
                    $"{rat} {band} RSSI={rssi} dBm");
            }
            else if (rssi <= -85)
            {
                result.Score -= 5;
                AddEvidence(result, $"{rat} {band} RSSI={rssi} dBm");
            }
        }
    }

    /// <summary>Sıkı skor kurallarına göre durum belirler</summary>
    private static string BuildStatus(int score)
    {
        // Boundaries are inclusive: 85 is "Iyi", 84 and 60 are "Kontrol gerekli", and 59 is
        // "Zayif".
        if (score >= 85) return "Iyi";
        if (score >= 60) return "Kontrol gerekli";
        return "Zayif";
    }

    /// <summary>Kök neden özeti üretir — ilk bulunan sorunu başa koyar</summary>
    private static string BuildSummary(RfDiagnosticResult result)
    {
        if (result.PossibleIssues.Count == 0)
        {
            return "On degerlendirme: RF verisi genel olarak stabil gorunuyor.";
        }

        // Issues keep insertion order, so the earliest failed check in Evaluate (SIM first) leads
        // the summary.
        return $"On degerlendirme: {result.PossibleIssues[0]}";
    }

    /// <summary>Servis teknisyeni için anten odaklı önerisi</summary>
    private static string BuildAntennaRecommendation(RfCellSummary cell)
    {
        // The band name is included only when it is set and not "Unknown".
        if (!string.IsNullOrWhiteSpace(cell.Band) && !cell.Band.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return $"Ana anten, anten flex, coax, anten switch, PA/LNA ve {cell.Band} band hatti kontrol edilmeli.";
        }

        return "Ana anten, anten flex, coax, anten switch ve PA/LNA hatti kontrol edilmeli.";
    }

    /// <summary>Servis teknisyeni için band odaklı önerisi</summary>
    private static string BuildBandRecommendation(RfCellSummary cell)
    {
        if (!string.IsNullOrWhiteSpace(cell.Band) && !cell.Band.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
        {
            return $"Band filtresi, anten tuning ve {cell.Band} RF switch/PA/LNA hatti kontrol edilmeli.";
        }

        return "Band filtresi, anten tuning ve RF switch/PA/LNA hatti kontrol edilmeli.";
    }

    private static void AddIssue(RfDiagnosticResult result, string issue, string recommendation, string evidence)
    {
        // The exact-string dedupe means two cells with the same RAT produce a single issue line.
        // The caller has already subtracted the penalty each time.
        if (!result.PossibleIssues.Contains(issue))
        {
            result.PossibleIssues.Add(issue);
        }

        if (!result.Recommendations.Contains(recommendation))
        {
            result.Recommendations.Add(recommendation);
        }

        AddEvidence(result, evidence);
    }

    private static void AddEvidence(RfDiagnosticResult result, string evidence)
    {
        // Blank evidence is ignored. Different values for the same metric are different strings,
        // so each one is kept.
        if (string.IsNullOrWhiteSpace(evidence))
        {
            return;
        }

        if (!result.EvidenceLines.Contains(evidence))
        {
            result.EvidenceLines.Add(evidence);
        }
    }

    private static bool IsReadyState(string? simState)
    {
        // Case-insensitive substring test, so any state text that contains READY passes.
        return !string.IsNullOrWhiteSpace(simState) &&
               simState.Contains("READY", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMissing(string? value)
    {
        // Blank, "-", "Unknown" and "Unavailable" all count as missing. The last two are compared
        // case-insensitively.
        return string.IsNullOrWhiteSpace(value) ||
               value == "-" ||
               value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("Unavailable", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParseInt(string? value, out int parsed)
    {
        parsed = 0;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // With the invariant culture and integer style, surrounding whitespace and a leading sign
        // are accepted, but decimals and digit separators fail.
        return int.TryParse(value.Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out parsed);
    }

    /// <summary>dBm veya dB birimlerini temizler ve negatif sinyal değerlerini parse eder</summary>
    private static bool TryParseSignal(string? value, out int parsed)
    {
        parsed = 0;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // "dBm" is removed before "dB". Stripping "dB" first would leave a stray "m". Example:
        // "-105 dBm" becomes "-105".
        var cleaned = value.Trim()
            .Replace("dBm", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("dB", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        return int.TryParse(cleaned,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out parsed);
    }

    private static string Safe(string? value)
    {
        // Used for display text, so blank values appear as "-" and others are trimmed.
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }
}
