/*
 * Adjusts an existing panic analysis result in place, using keyword and sensor-code rules run over
 * the raw panic text. Apply first tries one fixed case match. If that does not match, it builds a
 * single KnowledgeContext from the parse result's text and the analysis result's hex mappings, and
 * the candidate builders read only that context's flags and evidence lines. New part candidates
 * are collected in a local list. The category, summary and score may then be raised, and the
 * candidates are merged into result.PartCandidates, filtered, deduplicated and capped at four.
 * Finally they are echoed as "Knowledge Base" evidence lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicKnowledgeBaseService
{
    /// <summary>
    /// Shared by the promotion branch and by both gate methods, so changing this text changes which
    /// earlier results count as already being sensor-bus results.
    /// </summary>
    private const string SensorBusCategory = "SMC / Sensor / I2C Bus Panic";

    /// <summary>
    /// Works only by mutating result. The order of steps matters: watchdog clearing happens before
    /// the merge, and normalization happens after it, so new candidates also go through the filters
    /// and the cap of four.
    /// </summary>
    public void Apply(
        ApplePanicAnalysisResult result,
        ApplePanicParseResult parseResult)
    {
        // A null result or parse result leaves everything untouched.
        if (result == null || parseResult == null)
        {
            return;
        }

        // When the fixed case matches, none of the heuristic steps below run and its candidate
        // list is not normalized.
        if (TryApplyConfirmedBottomBoardCase(result, parseResult))
        {
            return;
        }

        var context = KnowledgeContext.Create(parseResult, result);
        // Blank text happens when both PanicString and RawText are blank, or when a debug marker
        // cuts everything away; the result is then left as it is.
        if (string.IsNullOrWhiteSpace(context.PrimaryText))
        {
            return;
        }

        // Kept separate from result.PartCandidates until the merge, so the evidence lines at the
        // end are written only for candidates found in this call.
        var candidates = new List<ApplePanicPartCandidate>();
        AddSensorBusCandidates(candidates, context);
        AddAopAudioCandidates(candidates, context);
        AddStorageCandidate(candidates, context);
        // May empty result.PartCandidates for watchdog panics that show no sensor, AOP or storage
        // evidence; in that case this call also adds no candidates.
        AddWatchdogGuidance(result, context);

        if (candidates.Count == 0)
        {
            // Candidates already on the result are still filtered, rewritten and capped even when
            // the knowledge base adds nothing.
            NormalizeExistingCandidates(result, context);
            return;
        }

        // The outer gate also accepts "AopAudio", but ShouldPromoteSensorBus does not. An existing
        // AOP result therefore keeps its category even when sensor-bus text is present.
        if (IsStrongerSensorOrAopResult(result, context))
        {
            if (context.HasSensorBusEvidence && ShouldPromoteSensorBus(result, context))
            {
                result.Category = SensorBusCategory;
                result.Summary = context.HasThermalMissingSensorEvidence
                    ? "thermalmonitord watchdog icinde eksik sensor kaniti bulundu; sensor haberlesme hatti oncelikli degerlendirilmelidir."
                    : "Knowledge base kanitlari SMC / sensor haberlesme hattini destekliyor.";
                // Math.Max never lowers an earlier score. The floor is 84 with thermal
                // missing-sensor evidence and 70 without it, and both map to "High". For example,
                // a "Watchdog" result at 50 with thermalmonitord and "missing sensor" text becomes
                // the sensor-bus category at 84.
                result.ConfidenceScore = Math.Max(result.ConfidenceScore, context.HasThermalMissingSensorEvidence ? 84 : 70);
                result.ConfidenceLevel = ToConfidenceLevel(result.ConfidenceScore);
            }

            // Runs after the sensor block, so if the sensor promotion has already replaced
            // "Unknown", the AOP category is not applied and the sensor bus wins when both kinds
            // of evidence exist.
            if (context.HasAopAudioEvidence && string.Equals(result.Category, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                result.Category = "AopAudio";
                result.Summary = "Knowledge base kanitlari AOP / audio hattini destekliyor.";
                result.ConfidenceScore = Math.Max(result.ConfidenceScore, 74);
                result.ConfidenceLevel = ToConfidenceLevel(result.ConfidenceScore);
            }
        }

        foreach (var candidate in candidates)
        {
            // Candidates with the same component name (case-insensitive) are merged into one entry
            // and never duplicated.
            AddOrStrengthenCandidate(result.PartCandidates, candidate);
        }

        NormalizeExistingCandidates(result, context);
        // Uses the local list, so a candidate later dropped by normalization, or outside the top
        // four, still leaves its evidence line.
        AddEvidenceLines(result, candidates);
    }

    /// <summary>
    /// Returns true only when the incident id, the product model and a "KernelCpu" category all
    /// match, all four abort/register patterns are found, and any kext section present names the
    /// expected kext. It then replaces the category and summary, adds the charging-board candidate
    /// and appends evidence lines.
    /// </summary>
    private static bool TryApplyConfirmedBottomBoardCase(
        ApplePanicAnalysisResult result,
        ApplePanicParseResult source)
    {
        // Kullanıcı bildirimi: bu UUID için servis "Alt Sarj Bordu" olarak doğruladı.
        if (!string.Equals(source.IncidentId?.Trim(), "B13EC50F-62DE-4DA8-AE94-B314A42F1A5A", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(source.ProductModel?.Trim(), "iPhone12,1", StringComparison.OrdinalIgnoreCase) ||
            result.Category != "KernelCpu")
        {
            return false;
        }

        // Panic string and raw text are joined and unescaped so the register patterns can match
        // across both sources.
        var normalized = NormalizeEscapedLineBreaks(string.Join("\n", source.PanicString, source.RawText));
        var requiredPatterns = new[] { "kernel\\s+data\\s+abort\\b", "\\bpc\\s*:?\\s*0xfffffff012fd89b0\\b", "\\besr\\s*:\\s*0x0*96000046\\b", "\\bfar\\s*:\\s*0x0*21ffff24\\b" };
        // Every pattern must match; a single miss leaves the result unchanged.
        if (requiredPatterns.Any(pattern => !Regex.IsMatch(normalized, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
        {
            return false;
        }

        var hasKextContext = Regex.IsMatch(
            normalized,
            "Kernel Extensions in backtrace:\\s+com\\.apple\\.kec\\.pthread\\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var hasParallelContext = Regex.IsMatch(
            normalized,
            "last started kext\\b[^\\r\\n]{0,100}:\\s*com\\.apple\\.iokit\\.IOAccessoryPortUSB\\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // The kext lines are optional. If a kext section header is present, though, it must name
        // the expected kext, otherwise the whole case is rejected.
        if ((Regex.IsMatch(normalized, "Kernel Extensions in backtrace:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && !hasKextContext) ||
            (Regex.IsMatch(normalized, "last started kext\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && !hasParallelContext))
        {
            return false;
        }

        // Confidence copies the current result score, so this path adds a part without changing
        // the score or the confidence level.
        var candidate = new ApplePanicPartCandidate
        {
            Component = "Alt Sarj Bordu / Charging Port Flex / Dock Flex",
            DetectedModel = "iPhone12,1",
            Evidence = "Servis dogrulamasi: Alt Sarj Bordu",
            Note = "Kaynak: kullanicinin bu vaka icin bildirdigi onarim sonucu.",
            Confidence = result.ConfidenceScore
        };

        AddOrStrengthenCandidate(result.PartCandidates, candidate);
        result.Category = "Charging / USB";
        result.Summary = $"Servis dogrulamasi: Alt Sarj Bordu. Panic bulgusu: Kernel Data Abort.";

        if (!result.InvolvedComponents.Contains(candidate.Component, StringComparer.OrdinalIgnoreCase))
        {
            result.InvolvedComponents.Add(candidate.Component);
        }

        if (hasKextContext)
        {
            result.EvidenceLines.Add("Log bulgusu: com.apple.kec.pthread (Kernel Extensions in backtrace).");
        }

        if (hasParallelContext)
        {
            result.EvidenceLines.Add("Log baglami: com.apple.iokit.IOAccessoryPortUSB (last started kext).");
        }

        result.EvidenceLines.Add("Servis dogrulamasi: Alt Sarj Bordu; vaka B13EC50F-62DE-4DA8-AE94-B314A42F1A5A; kaynak: kullanici bildirimi.");

        return true;
    }

    /// <summary>
    /// Works as a priority chain with early returns. Thermal missing-sensor plus strong dock
    /// evidence gives only the pressure line, and strong battery evidence gives only the battery
    /// candidate. Otherwise a codes-only battery candidate may be added. Bottom-dock evidence then
    /// ends the chain. Without it, a dock code, top sensor and wireless candidate can all be added
    /// together.
    /// </summary>
    private static void AddSensorBusCandidates(
        List<ApplePanicPartCandidate> candidates,
        KnowledgeContext context)
    {
        if (!context.HasSensorBusEvidence)
        {
            return;
        }

        // Highest priority: this returns before the battery checks, so battery codes in the same
        // panic add no battery candidate.
        if (context.HasThermalMissingSensorEvidence && context.HasStrongBottomDockEvidence)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Charging Port Flex / Dock Flex / Pressure Sensor Line",
                DetectedModel = context.Model,
                Evidence = FirstNonEmpty(context.MissingSensorEvidence, context.BottomDockEvidence),
                Note = "thermalmonitord missing sensor Prs0 kaniti alt dock/basinc sensor hattini guclendirir; dock flex, board FPC ve sensor data hatti olcumle ayrilmalidir.",
                Confidence = 88
            });
            return;
        }

        // Strong battery words such as a gas gauge or TG0 key stop the chain, so dock, top and
        // wireless candidates are not proposed alongside it.
        if (context.HasStrongBatteryEvidence)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Battery Communication",
                DetectedModel = context.Model,
                Evidence = FirstNonEmpty(context.BatteryEvidence, context.FirstCodeEvidence("0x4000", "0x500000", "0x41", "0xA1")),
                Note = "Gas gauge / TG0 / battery data kaniti var; batarya data hatti, konnektor ve board data yolu olcumle dogrulanmalidir.",
                Confidence = 90
            });
            return;
        }

        // Does not return, so a weaker battery candidate at 72 can sit beside the dock, top or
        // wireless candidates added below.
        if (context.HasBatteryCodeOnly)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Battery Communication",
                DetectedModel = context.Model,
                Evidence = context.FirstCodeEvidence("0x4000", "0x500000", "0x41", "0xA1"),
                Note = "Battery sensor kodu var fakat gas gauge/TG0 kaniti zayif; batarya data hatti olcumle dogrulanmadan kesin parca yazilmaz.",
                Confidence = 72
            });
        }

        // Returning here means top-sensor and wireless candidates are never added when bottom-dock
        // words are present.
        if (context.HasBottomDockEvidence)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = ResolveBottomDockComponent(context),
                DetectedModel = context.Model,
                Evidence = FirstNonEmpty(context.BottomDockEvidence, context.FirstCodeEvidence("0x0800", "0x40000", "0x60000", "0x80000", "0x300000")),
                Note = ResolveBottomDockNote(context),
                Confidence = context.HasStrongBottomDockEvidence ? 88 : 78
            });
            return;
        }

        // Reached only without bottom-dock words. Legacy models (major number 1–13) get 74 and
        // newer or unknown models get 82.
        if (context.HasDockCode)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Charging Port Flex / Dock Flex",
                DetectedModel = context.Model,
                Evidence = context.FirstCodeEvidence("0x0800", "0x40000", "0x60000", "0x300000"),
                Note = "Charging/dock sensor kodu var; dock flex ve board FPC model uzerinde olcumle dogrulanmalidir.",
                Confidence = context.IsLegacyModel ? 74 : 82
            });
        }

        // The score is 84 when a proximity or front/top sensor keyword is present, and 76 when
        // only hex codes triggered the flag.
        if (context.HasTopSensorEvidence)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Proximity / Front Sensor Flex",
                DetectedModel = context.Model,
                Evidence = FirstNonEmpty(context.TopSensorEvidence, context.FirstCodeEvidence("0x1000", "0x100000", "0x80000")),
                Note = "Ust sensor/proximity kaniti var; ust flex, konnektor ve board FPC olcumle dogrulanmalidir.",
                Confidence = context.HasTopKeywordEvidence ? 84 : 76
            });
        }

        if (context.HasWirelessEvidence)
        {
            candidates.Add(new ApplePanicPartCandidate
            {
                Component = "Wireless Charging Flex / Back Glass",
                DetectedModel = context.Model,
                Evidence = FirstNonEmpty(context.WirelessEvidence, context.FirstCodeEvidence("0x200000", "0x400000")),
                Note = "Wireless charging/back glass hatti kaniti var; bobin, arka cam hatti ve board baglantisi kontrol edilmelidir.",
                Confidence = 82
            });
        }
    }

    /// <summary>
    /// Adds at most one candidate. The component and note switch to the bottom dock microphone line
    /// when bottom-dock words are also present, and the score rises from 76 to 84 when audio,
    /// speaker or microphone words appear.
    /// </summary>
    private static void AddAopAudioCandidates(
        List<ApplePanicPartCandidate> candidates,
        KnowledgeContext context)
    {
        if (!context.HasAopAudioEvidence)
        {
            return;
        }

        candidates.Add(new ApplePanicPartCandidate
        {
            Component = context.HasBottomDockEvidence
                ? "Charging Port Flex / Dock Flex / Bottom Microphone Line"
                : "AOP / Audio Signal Line",
            DetectedModel = context.Model,
            Evidence = FirstNonEmpty(context.AopAudioEvidence, "AOP / audio panic"),
            Note = context.HasBottomDockEvidence
                ? "AOP/audio panic ile alt dock/mikrofon kaniti birlikte goruluyor; dock flex, alt mikrofon ve board FPC olcumle ayrilmalidir."
                : "AOP/audio haberlesme kaniti var; hoparlor, dock/charge flex, audio hatti ve board FPC olcumle ayrilmalidir. Tek parca olarak kesinlestirilmez.",
            Confidence = context.HasAudioTaskEvidence ? 84 : 76
        });
    }

    /// <summary>
    /// Adds one storage candidate at a fixed 78 whenever NVMe, storage-controller or eMemory text
    /// is present.
    /// </summary>
    private static void AddStorageCandidate(
        List<ApplePanicPartCandidate> candidates,
        KnowledgeContext context)
    {
        if (!context.HasStorageEvidence)
        {
            return;
        }

        candidates.Add(new ApplePanicPartCandidate
        {
            Component = "NAND / Storage / PCIe Line",
            DetectedModel = context.Model,
            Evidence = context.StorageEvidence,
            Note = "NVMe/storage/PCIe kaniti var; NAND, storage beslemeleri ve board-level PCIe hatti kontrol edilmelidir.",
            Confidence = 78
        });
    }

    /// <summary>
    /// Applies only to "Watchdog" results. When none of the three evidence groups is present, every
    /// earlier part candidate is removed, so such a result ends with an empty part list.
    /// </summary>
    private static void AddWatchdogGuidance(
        ApplePanicAnalysisResult result,
        KnowledgeContext context)
    {
        if (!string.Equals(result.Category, "Watchdog", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (context.HasSensorBusEvidence || context.HasAopAudioEvidence || context.HasStorageEvidence)
        {
            return;
        }

        result.PartCandidates.Clear();
    }

    /// <summary>
    /// True for weak or compatible categories. "Watchdog", "Thermal" and "KernelCpu" qualify only
    /// when thermalmonitord and missing-sensor text are both present.
    /// </summary>
    private static bool IsStrongerSensorOrAopResult(
        ApplePanicAnalysisResult result,
        KnowledgeContext context)
    {
        return string.Equals(result.Category, "Unknown", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(result.Category, SensorBusCategory, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(result.Category, "AopAudio", StringComparison.OrdinalIgnoreCase) ||
               (context.HasThermalMissingSensorEvidence &&
                (string.Equals(result.Category, "Watchdog", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(result.Category, "Thermal", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(result.Category, "KernelCpu", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Same rule as IsStrongerSensorOrAopResult but without "AopAudio", so an AOP result is never
    /// relabeled as a sensor-bus result.
    /// </summary>
    private static bool ShouldPromoteSensorBus(
        ApplePanicAnalysisResult result,
        KnowledgeContext context)
    {
        return string.Equals(result.Category, "Unknown", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(result.Category, SensorBusCategory, StringComparison.OrdinalIgnoreCase) ||
               (context.HasThermalMissingSensorEvidence &&
                (string.Equals(result.Category, "Watchdog", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(result.Category, "Thermal", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(result.Category, "KernelCpu", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Each candidate is edited in place and checked in a fixed order: blank names are dropped;
    /// battery parts are dropped or capped; top-sensor parts move to the bottom dock; microphone
    /// parts move to the pressure line; weak KernelCpu parts are dropped. Survivors are then
    /// grouped by name, keeping the highest score in each group, sorted by score and name, and cut
    /// to four.
    /// </summary>
    private static void NormalizeExistingCandidates(
        ApplePanicAnalysisResult result,
        KnowledgeContext context)
    {
        var normalized = new List<ApplePanicPartCandidate>();

        foreach (var candidate in result.PartCandidates)
        {
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.Component))
            {
                continue;
            }

            // A battery part with neither strong battery words nor any battery code is removed.
            if (IsBatteryComponent(candidate.Component) &&
                !context.HasStrongBatteryEvidence &&
                !context.HasBatteryCodeOnly)
            {
                continue;
            }

            if (IsBatteryComponent(candidate.Component) &&
                !context.HasStrongBatteryEvidence &&
                context.HasBatteryCodeOnly)
            {
                // With codes only, the score is capped at 75; for example, 90 becomes 75 and 60
                // stays 60.
                candidate.Confidence = Math.Min(candidate.Confidence, 75);
                // FirstNonEmpty keeps an existing note, so this warning only fills an empty one.
                candidate.Note = FirstNonEmpty(candidate.Note, "Battery sensor kodu tek basina kesin parca vermez; gas gauge/TG0 kaniti aranmalidir.");
            }

            if (IsTopSensorComponent(candidate.Component) &&
                context.HasBottomDockEvidence &&
                !context.HasTopKeywordEvidence)
            {
                // For example, "Proximity / Front Sensor Flex" in a panic with a TAOI key and no
                // proximity keyword becomes the bottom dock line at a score of at least 84.
                candidate.Component = ResolveBottomDockComponent(context);
                candidate.Note = ResolveBottomDockNote(context);
                candidate.Confidence = Math.Max(candidate.Confidence, 84);
            }

            // Runs after the top-sensor rewrite, and ResolveBottomDockComponent already picks the
            // pressure line under the same condition, so the two rewrites give the same name.
            if (IsBottomMicrophoneComponent(candidate.Component) &&
                context.HasPressureSensorEvidence &&
                !context.HasBottomMicrophoneEvidence)
            {
                candidate.Component = "Charging Port Flex / Dock Flex / Pressure Sensor Line";
                candidate.Note = "Prs0/missing sensor kaniti mikrofon degil basinc sensor hattini guclendirir; dock flex, board FPC ve sensor data hatti olcumle ayrilmalidir.";
                candidate.Confidence = Math.Max(candidate.Confidence, 86);
            }

            // For "KernelCpu" results, candidates scoring below 70 are dropped, and this happens
            // after the rewrites have possibly raised their scores.
            if (IsKernelOnlyResult(result) && candidate.Confidence < 70)
            {
                continue;
            }

            normalized.Add(candidate);
        }

        // Rewrites can make two entries share a name, and grouping keeps only the higher score.
        // Ties in score are ordered alphabetically without regard to case, for example 84 "AOP…"
        // ahead of 84 "Charging…".
        result.PartCandidates = normalized
            .GroupBy(x => x.Component, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(x => x.Confidence).First())
            .OrderByDescending(x => x.Confidence)
            .ThenBy(x => x.Component, StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// Matches by component name without regard to case. The existing entry's score only ever
    /// rises, while its evidence, note and model are kept when non-blank and otherwise filled
    /// (trimmed) from the incoming candidate.
    /// </summary>
    private static void AddOrStrengthenCandidate(
        List<ApplePanicPartCandidate> candidates,
        ApplePanicPartCandidate candidate)
    {
        var existing = candidates.FirstOrDefault(x =>
            x.Component.Equals(candidate.Component, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            candidates.Add(candidate);
            return;
        }

        if (candidate.Confidence > existing.Confidence)
        {
            existing.Confidence = candidate.Confidence;
        }

        existing.Evidence = FirstNonEmpty(existing.Evidence, candidate.Evidence);
        existing.Note = FirstNonEmpty(existing.Note, candidate.Note);
        existing.DetectedModel = FirstNonEmpty(existing.DetectedModel, candidate.DetectedModel);
    }

    /// <summary>
    /// Writes one "Knowledge Base: component =&gt; evidence" line per candidate that has evidence,
    /// skipping lines already present when compared without regard to case.
    /// </summary>
    private static void AddEvidenceLines(
        ApplePanicAnalysisResult result,
        IEnumerable<ApplePanicPartCandidate> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate.Evidence))
            {
                continue;
            }

            var evidenceLine = $"Knowledge Base: {candidate.Component} => {candidate.Evidence}";
            if (!result.EvidenceLines.Contains(evidenceLine, StringComparer.OrdinalIgnoreCase))
            {
                result.EvidenceLines.Add(evidenceLine);
            }
        }
    }

    private static bool IsKernelOnlyResult(ApplePanicAnalysisResult result)
    {
        return string.Equals(result.Category, "KernelCpu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring test, so any name containing "Battery" or "Gas Gauge", such as "Battery
    /// Communication", counts.
    /// </summary>
    private static bool IsBatteryComponent(string component)
    {
        return component.Contains("Battery", StringComparison.OrdinalIgnoreCase) ||
               component.Contains("Gas Gauge", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Substring test that matches the name used by AddSensorBusCandidates for the top-sensor
    /// candidate.
    /// </summary>
    private static bool IsTopSensorComponent(string component)
    {
        return component.Contains("Proximity", StringComparison.OrdinalIgnoreCase) ||
               component.Contains("Front Sensor", StringComparison.OrdinalIgnoreCase) ||
               component.Contains("Top Sensor", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches both the English and the Turkish spelling of the bottom microphone line.
    /// </summary>
    private static bool IsBottomMicrophoneComponent(string component)
    {
        return component.Contains("Bottom Microphone", StringComparison.OrdinalIgnoreCase) ||
               component.Contains("Alt Mikrofon", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The pressure line is chosen only when pressure text exists and no microphone text does;
    /// every other case, including when neither exists, gives the microphone line.
    /// </summary>
    private static string ResolveBottomDockComponent(KnowledgeContext context)
    {
        if (context.HasPressureSensorEvidence && !context.HasBottomMicrophoneEvidence)
        {
            return "Charging Port Flex / Dock Flex / Pressure Sensor Line";
        }

        return "Charging Port Flex / Dock Flex / Bottom Microphone Line";
    }

    private static string ResolveBottomDockNote(KnowledgeContext context)
    {
        if (context.HasPressureSensorEvidence && !context.HasBottomMicrophoneEvidence)
        {
            return "Prs0/missing sensor kaniti basinc sensor hattini guclendirir; dock flex, board FPC ve sensor data hatti olcumle ayrilmalidir.";
        }

        return "Alt dock/mikrofon kaniti ust sensor adayindan guclu; dock flex, alt mikrofon ve board FPC olcumle dogrulanmalidir.";
    }

    /// <summary>
    /// 70 and above is "High", 40–69 is "Medium", and anything lower is "Low"; for example, 72 is
    /// High and 39 is Low.
    /// </summary>
    private static string ToConfidenceLevel(int confidenceScore)
    {
        if (confidenceScore >= 70)
        {
            return "High";
        }

        if (confidenceScore >= 40)
        {
            return "Medium";
        }

        return "Low";
    }

    /// <summary>
    /// Returns the first argument that is not blank, trimmed, or an empty string when every
    /// argument is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Each pattern is a regular expression tested case-insensitively against the whole text, not
    /// line by line.
    /// </summary>
    private static bool HasAny(string text, params string[] patterns)
    {
        return patterns.Any(pattern => Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    }

    /// <summary>
    /// Returns the first non-blank, non-noise line that matches, after unescaping. Lines longer
    /// than 180 characters are cut; for example, a 200-character line becomes its first 180
    /// characters, trimmed, plus "...". Returns empty when nothing matches.
    /// </summary>
    private static string FindEvidence(string text, string pattern)
    {
        foreach (var rawLine in NormalizeEscapedLineBreaks(text).Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (IsDebugNoiseLine(line))
            {
                continue;
            }

            if (!Regex.IsMatch(line, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                continue;
            }

            return line.Length <= 180
                ? line
                : line[..180].TrimEnd() + "...";
        }

        return string.Empty;
    }

    private static bool IsDebugNoiseLine(string line)
    {
        // Lines starting with mailbox or transfer-log prefixes are treated as noise so their text
        // cannot become evidence.
        if (line.StartsWith("[RX]", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("[TX]", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Inbox", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Outbox", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("AKF_", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A line counts as noise here only when it contains the token and also a hex value of at
        // least eight digits.
        return line.Contains("user01", StringComparison.OrdinalIgnoreCase) &&
               Regex.IsMatch(line, "0x[0-9a-fA-F]{8,}");
    }

    /// <summary>
    /// Captures the model identifier; the leading "iphone" is matched without regard to case and
    /// rewritten in DetectModel.
    /// </summary>
    private static readonly Regex ModelRegex = new(
        "iphone\\d{1,2},\\d",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive on the "0x" prefix, so "0X…" text is not picked up as a code.
    /// </summary>
    private static readonly Regex HexRegex = new(
        "0x[0-9a-fA-F]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Decimal spellings of the same sensor codes, for example 2048 = 0x800 and 161 = 0xA1. The
    /// values use NormalizeHex's format, so a line that writes 2048 adds the same "0x0800" entry as
    /// one that writes 0x800.
    /// </summary>
    private static readonly Dictionary<string, string> DecimalToHex = new(StringComparer.OrdinalIgnoreCase)
    {
        ["2048"] = "0x0800",
        ["4096"] = "0x1000",
        ["16384"] = "0x4000",
        ["65536"] = "0x10000",
        ["262144"] = "0x40000",
        ["393216"] = "0x60000",
        ["524288"] = "0x80000",
        ["1048576"] = "0x100000",
        ["2097152"] = "0x200000",
        ["2621440"] = "0x280000",
        ["3145728"] = "0x300000",
        ["4194304"] = "0x400000",
        ["5242880"] = "0x500000",
        ["25165824"] = "0x1800000",
        ["65"] = "0x41",
        ["161"] = "0xA1"
    };

    /// <summary>
    /// Tries ProductModel, then PanicString, then RawText, and returns the first match with fixed
    /// casing; for example, "IPHONE12,1" gives "iPhone12,1". Returns empty when no source matches.
    /// </summary>
    private static string DetectModel(ApplePanicParseResult parseResult)
    {
        foreach (var source in new[] { parseResult.ProductModel, parseResult.PanicString, parseResult.RawText })
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                continue;
            }

            var match = ModelRegex.Match(source);
            if (match.Success)
            {
                return "iPhone" + match.Value["iphone".Length..];
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Strips the "0x" prefix and leading zeros and upper-cases the rest; for example, "0x00a1"
    /// gives "0xA1" and "0x0000" gives "0x0". The value "800" is kept four digits wide as "0x0800"
    /// so it equals the dock code spelled that way elsewhere.
    /// </summary>
    private static string NormalizeHex(string rawHex)
    {
        if (string.IsNullOrWhiteSpace(rawHex))
        {
            return string.Empty;
        }

        var trimmed = rawHex.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[2..];
        }

        trimmed = trimmed.TrimStart('0');
        if (trimmed.Length == 0)
        {
            trimmed = "0";
        }

        var normalized = trimmed.ToUpperInvariant();
        if (normalized == "800")
        {
            return "0x0800";
        }

        return $"0x{normalized}";
    }

    /// <summary>
    /// Turns literal backslash sequences into real newlines. The two-sequence form is replaced
    /// first so that it yields one newline and not two.
    /// </summary>
    private static string NormalizeEscapedLineBreaks(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\\r\\n", "\n", StringComparison.Ordinal)
            .Replace("\\n", "\n", StringComparison.Ordinal)
            .Replace("\\r", "\n", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cuts the text at the earliest marker that starts a line. Searching is done on a lower-cased
    /// copy, and the text is returned whole when no marker is found. Every flag and evidence line
    /// is built from the cut text, so sections after the marker are ignored.
    /// </summary>
    private static string CutAfterDebugSections(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Mailbox/RTBuddy bolumleri sensor baglamini IOP adreslerinden bozuyor.
        // Sensor code parse'i sadece Panic bloklarina indiriyoruz.
        var lower = text.ToLowerInvariant();
        var markers = new[] { "\nmailbox", "\nrtbuddy", "\nrtkit task list", "\nap->iop mailbox", "\nthread stats" };
        var cut = markers
            .Select(marker => lower.IndexOf(marker, StringComparison.Ordinal))
            .Where(index => index >= 0)
            .DefaultIfEmpty(text.Length)
            .Min();

        return text[..cut];
    }

    /// <summary>
    /// Holds all flags and evidence lines for one Apply call. Everything is set in Create through
    /// private setters; only the HexCodes set remains mutable from outside.
    /// </summary>
    private sealed class KnowledgeContext
    {
        public string Model { get; private set; } = string.Empty;
        public string PrimaryText { get; private set; } = string.Empty;
        /// <summary>
        /// Normalized codes compared without regard to case, collected from the result's mapping
        /// lists and from sensor-context lines of the text.
        /// </summary>
        public HashSet<string> HexCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string BatteryEvidence { get; private set; } = string.Empty;
        public string MissingSensorEvidence { get; private set; } = string.Empty;
        public string BottomDockEvidence { get; private set; } = string.Empty;
        public string TopSensorEvidence { get; private set; } = string.Empty;
        public string WirelessEvidence { get; private set; } = string.Empty;
        public string AopAudioEvidence { get; private set; } = string.Empty;
        public string StorageEvidence { get; private set; } = string.Empty;

        private KnowledgeContext()
        {
        }

        public bool IsLegacyModel { get; private set; }
        public bool HasSensorBusEvidence { get; private set; }
        public bool HasThermalMissingSensorEvidence { get; private set; }
        public bool HasAopAudioEvidence { get; private set; }
        public bool HasAudioTaskEvidence { get; private set; }
        public bool HasStrongBatteryEvidence { get; private set; }
        public bool HasBatteryCodeOnly { get; private set; }
        public bool HasBottomDockEvidence { get; private set; }
        public bool HasStrongBottomDockEvidence { get; private set; }
        public bool HasPressureSensorEvidence { get; private set; }
        public bool HasBottomMicrophoneEvidence { get; private set; }
        public bool HasDockCode { get; private set; }
        public bool HasTopSensorEvidence { get; private set; }
        public bool HasTopKeywordEvidence { get; private set; }
        public bool HasWirelessEvidence { get; private set; }
        public bool HasStorageEvidence { get; private set; }

        /// <summary>
        /// HexCodes must be filled before the flags are computed, because the battery, dock,
        /// top-sensor and wireless flags test it.
        /// </summary>
        public static KnowledgeContext Create(
            ApplePanicParseResult parseResult,
            ApplePanicAnalysisResult result)
        {
            var context = new KnowledgeContext();
            // Blank parts are skipped so the join adds no empty segment.
            var combined = string.Join(
                "\n",
                new[] { parseResult.PanicString, parseResult.RawText }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

            context.PrimaryText = CutAfterDebugSections(NormalizeEscapedLineBreaks(combined));
            context.Model = DetectModel(parseResult);
            context.IsLegacyModel = IsLegacy(context.Model);
            context.AddHexes(result);
            context.AddHexesFromText(context.PrimaryText);

            var text = context.PrimaryText;
            context.HasSensorBusEvidence = HasAny(
                text,
                "smc\\s+panic",
                "smc\\s+bsc",
                "bsc\\s+failure",
                "sensor\\s+array",
                "missing\\s+sensor");

            // Both words may appear anywhere in the text; they need not be on the same line.
            context.HasThermalMissingSensorEvidence =
                HasAny(text, "thermalmonitord", "thermal\\s*monitor") &&
                HasAny(text, "missing\\s+sensor", "missing\\s+sensor\\(s\\)");

            // "aop panic" alone is not enough: one of the outbox, pulse main or audio phrases must
            // also appear.
            context.HasAopAudioEvidence = Regex.IsMatch(text, "aop\\s+panic", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                                         HasAny(text, "outbox3\\s+not\\s+ready", "pulse\\s+main", "audio");

            context.HasAudioTaskEvidence = HasAny(
                text,
                "(?<![a-z0-9])audio(?![a-z0-9])",
                "speaker",
                "microphone",
                "(?<![a-z0-9])mic[123]?(?![a-z0-9])");

            context.HasStrongBatteryEvidence = HasAny(
                text,
                "gas[\\s_-]+gauge",
                "(?<![a-z0-9])tg0v(?![a-z0-9])",
                "(?<![a-z0-9])tb0v(?![a-z0-9])",
                "(?<![a-z0-9])tg0b(?![a-z0-9])",
                "(?<![a-z0-9])tg1b(?![a-z0-9])",
                "(?<![a-z0-9])tg1v(?![a-z0-9])",
                "battery\\s+data");

            // Set whenever any battery code is present, even together with strong battery words.
            // Consumers check HasStrongBatteryEvidence first.
            context.HasBatteryCodeOnly = context.HexCodes.Overlaps(new[] { "0x4000", "0x500000", "0x41", "0xA1" });
            context.HasDockCode = context.HexCodes.Overlaps(new[] { "0x0800", "0x40000", "0x60000", "0x280000", "0x300000" });
            context.HasPressureSensorEvidence = HasAny(
                text,
                "air\\s*pressure",
                "pressure\\s*controller",
                "(?<![a-z0-9])prs[o0](?![a-z0-9])");
            context.HasBottomMicrophoneEvidence = HasAny(
                text,
                "(?<![a-z0-9])mic2(?![a-z0-9])",
                "(?<![a-z0-9])mic3(?![a-z0-9])",
                "bottom\\s+microphone",
                "alt\\s+mikrofon");

            context.HasStrongBottomDockEvidence = HasAny(
                text,
                "taoi",
                "taop",
                "taoj",
                "(?<![a-z0-9])mic2(?![a-z0-9])",
                "(?<![a-z0-9])mic3(?![a-z0-9])",
                "bottom\\s+microphone",
                "air\\s*pressure",
                "pressure\\s*controller",
                "(?<![a-z0-9])prs[o0](?![a-z0-9])");

            context.HasTopKeywordEvidence = HasAny(
                text,
                "proximity",
                "front\\s+sensor",
                "top\\s+sensor",
                "scmto\\s*:\\s*0",
                "(?<![a-z0-9])prox(?![a-z0-9])");

            // Bottom-dock evidence is exactly the strong set of keys, microphone words and
            // pressure words.
            context.HasBottomDockEvidence = context.HasStrongBottomDockEvidence;
            // A top sensor found only through hex codes is suppressed when bottom-dock evidence
            // exists; keyword evidence is not suppressed.
            context.HasTopSensorEvidence = context.HasTopKeywordEvidence || (context.HexCodes.Overlaps(new[] { "0x1000", "0x100000", "0x1800000" }) && !context.HasBottomDockEvidence);
            context.HasWirelessEvidence = context.HexCodes.Overlaps(new[] { "0x200000", "0x400000" }) ||
                                         HasAny(text, "wireless", "back\\s+glass");
            context.HasStorageEvidence = HasAny(text, "(?<![a-z0-9])nvme(?![a-z0-9])", "storage\\s+controller", "ememory");

            // The evidence searches run separately from the flags, so a flag can be true while its
            // line is empty, for example when a code came only from result mappings. The
            // (?![0-9a-f]) lookahead keeps 0x4000 from matching inside 0x40000.
            context.BatteryEvidence = FindEvidence(text, "gas[\\s_-]+gauge|tg0v|tb0v|tg0b|tg1b|tg1v|battery\\s+data|0x4000(?![0-9a-f])|0x500000(?![0-9a-f])|0x41(?![0-9a-f])|0xa1(?![0-9a-f])");
            context.MissingSensorEvidence = FindEvidence(text, "missing\\s+sensor\\(s\\)\\s*:\\s*[a-z0-9, _-]+|missing\\s+sensor");
            context.BottomDockEvidence = FindEvidence(text, "taoi|taop|taoj|mic2|mic3|bottom\\s+microphone|air\\s*pressure|pressure\\s*controller|prs[o0]|0x0800(?![0-9a-f])|0x40000(?![0-9a-f])|0x60000(?![0-9a-f])|0x280000(?![0-9a-f])|0x300000(?![0-9a-f])");
            context.TopSensorEvidence = FindEvidence(text, "proximity|front\\s+sensor|top\\s+sensor|scmto\\s*:\\s*0|prox|0x1000(?![0-9a-f])|0x100000(?![0-9a-f])|0x1800000(?![0-9a-f])");
            context.WirelessEvidence = FindEvidence(text, "wireless|back\\s+glass|0x200000(?![0-9a-f])|0x400000(?![0-9a-f])");
            context.AopAudioEvidence = FindEvidence(text, "aop\\s+panic|outbox3\\s+not\\s+ready|pulse\\s+main|audio");
            context.StorageEvidence = FindEvidence(text, "nvme|storage\\s+controller|ememory");

            return context;
        }

        /// <summary>
        /// Returns the first argument present in HexCodes, in argument order rather than text
        /// order, or an empty string when none is present.
        /// </summary>
        public string FirstCodeEvidence(params string[] hexCodes)
        {
            return hexCodes.FirstOrDefault(code => HexCodes.Contains(code)) ?? string.Empty;
        }

        /// <summary>
        /// Gathers the HexCode values of all four mapping lists on the result; blank values produce
        /// no entry.
        /// </summary>
        private void AddHexes(ApplePanicAnalysisResult result)
        {
            var rawValues = result.ResetCodeDecodes.Select(x => x.HexCode)
                .Concat(result.ResetCodeMappings.Select(x => x.HexCode))
                .Concat(result.SensorArrayMappings.Select(x => x.HexCode))
                .Concat(result.ModelPriorityMappings.Select(x => x.HexCode));

            foreach (var rawValue in rawValues)
            {
                AddHex(rawValue);
            }
        }

        private void AddHexesFromText(string text)
        {
            // Only lines naming a sensor array, missing sensors or an s.sensor field are scanned,
            // so addresses on other lines do not become codes.
            var sensorCodeLines = NormalizeEscapedLineBreaks(text)
                .Split('\n')
                .Select(x => x.Trim())
                .Where(IsSensorCodeContextLine);

            foreach (var line in sensorCodeLines)
            {
                foreach (Match match in HexRegex.Matches(line))
                {
                    AddHex(match.Value);
                }

                foreach (var decimalCode in DecimalToHex)
                {
                    // The alphanumeric boundaries stop partial matches; for example, "2048" inside
                    // "12048" adds nothing.
                    if (Regex.IsMatch(line, "(?<![a-z0-9])" + Regex.Escape(decimalCode.Key) + "(?![a-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    {
                        AddHex(decimalCode.Value);
                    }
                }
            }
        }

        private void AddHex(string rawHex)
        {
            var normalized = NormalizeHex(rawHex);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                HexCodes.Add(normalized);
            }
        }

        /// <summary>
        /// Legacy means a major number from 1 to 13. An unknown model gives 0 and is not treated as
        /// legacy.
        /// </summary>
        private static bool IsLegacy(string model)
        {
            var major = ExtractModelMajor(model);
            return major > 0 && major < 14;
        }

        private static bool IsSensorCodeContextLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            return line.Contains("sensor array", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("missing sensor", StringComparison.OrdinalIgnoreCase) ||
                   line.Contains("s.sensor", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, "iPhone12,1" gives 12. Returns 0 when there is no match or when the digits
        /// do not fit an int.
        /// </summary>
        private static int ExtractModelMajor(string model)
        {
            var match = Regex.Match(model ?? string.Empty, "iphone(?<major>\\d+),", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success && int.TryParse(match.Groups["major"].Value, out var major)
                ? major
                : 0;
        }
    }
}
