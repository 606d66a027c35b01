/*
 * Turns a diagnostic context into rule-based Turkish guidance for Android board faults. Most
 * methods take the same four output lists (areas, checks, separation, warnings) and add to their
 * end or insert at the front. Because of that, the order in which these methods are called decides
 * which line ends up first. A fixed table of known fault cases is built once into a static field.
 * It is scored against the context's normalized evidence text, and the best matches feed both the
 * rule lists and the narrative. BuildAiInterpretation then combines the form inputs, the top
 * match, candidate chains taken from the areas list, and the leading checks and warnings into a
 * narrative plus a short service note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    /// <summary>
    /// Built once, when the type is initialised, from the hard-coded table in
    /// BuildBuiltInFaultCases. GetKnownCaseMatches reads it on every scoring pass, so editing the
    /// table changes every match score.
    /// </summary>
    private static readonly IReadOnlyList<AndroidKnownFaultCase> BuiltInFaultCases = BuildBuiltInFaultCases();

    /// <summary>
    /// Adds chain guidance for each recognised issue area. With no issues it only adds model-aware
    /// rules, possibly brand rules, and a weak-symptom warning, then stops. Otherwise it adds
    /// tried-part notes, model, technical-line and brand rules, one component chain per issue, and
    /// a closing warning.
    /// </summary>
    private static void AddAndroidDiagnosticChainRules(
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings,
        AndroidDiagnosticContext context)
    {
        // The weak-evidence path. It returns early, so neither the per-issue chains nor the
        // closing schematic warning is added.
        if (context.Issues.Count == 0)
        {
            AddModelAwareRules(areas, checks, separation, warnings, context);
            // In this branch brand architecture rules are conditional. In the main path below they
            // are always added.
            if (!context.IsRunningDevice || context.Issues.Contains(AndroidIssueArea.BootStorage))
            {
                AddBrandArchitectureRules(checks, separation, warnings, context);
            }

            warnings.Add("Akilli zincir analizi icin belirti zayif: kullanici notuna arizanin nasil olustugu, denenen parcalar, akim ve PC modu eklenmeli.");
            return;
        }

        // Parts the user says were already replaced. They are listed, but the text keeps them as
        // unverified until they are tested.
        if (context.EliminatedParts.Count > 0)
        {
            separation.Add("Denendiği bildirilen parçalar: " + string.Join(", ", context.EliminatedParts) + ". Uyum, sağlamlık ve test sonucu doğrulanmadan bu parçalar elenmiş sayılmaz.");
            checks.Add("Denenen parca tekrar arizali kabul edilmeden once soket baskisi, FPC izi, besleme, data/clock/reset hatlari ve ara komponent olculmelidir.");
        }

        // Model, technical-line and brand rules run before the per-issue chains, so their lines
        // come first in each list.
        AddModelAwareRules(areas, checks, separation, warnings, context);
        AddTechnicalLineRules(areas, checks, separation, warnings, context);
        AddBrandArchitectureRules(checks, separation, warnings, context);

        // Each issue adds exactly one chain through AddComponentChain: a title, a part-to-CPU
        // chain, and a separation note. An issue value not listed in the switch adds nothing.
        foreach (AndroidIssueArea issue in context.Issues)
        {
            switch (issue)
            {
                case AndroidIssueArea.PowerNoBoot:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Power / no-boot zinciri",
                        "batarya -> batarya konnektoru -> power key -> ana besleme/VBAT -> PMIC enable/power sekansi -> ana kisa devre kontrolu -> CPU ilk acilis hattlari",
                        "Hic acilmayan cihazda boot/storage sonucu icin ek kanit gerekir; once guc yolu, PMIC cikislari, power key ve ana kisa devre ayrilmalidir.");
                    break;

                case AndroidIssueArea.Camera:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Kamera zinciri",
                        "kamera modulu -> kamera soketi/FPC -> AVDD/DVDD/IOVDD beslemeleri -> MCLK/RESET/I2C/CSI data hatti -> kamera LDO/switch/ara komponent -> ISP/CPU haberlesme hatti",
                        "Kamera testi uyumlu sağlam modülle doğrulanmışsa bağlantı ve hat incelemesine geçilir; siyah ekran, uygulama kapanmasi ve test menusu davranisi ayri okunmalidir.");
                    break;

                case AndroidIssueArea.Audio:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Ses / mikrofon zinciri",
                        "mikrofon-hoparlor-ahize parcasi -> alt board/flex/soket -> bias beslemesi -> audio codec/amp -> I2S/PCM/data/clock hatti -> CPU/audio DSP/HAL",
                        "Parca denenmisse alt board, flex ve bias/data hatti oncelikli olur; her cihazda ses yolu ayri codec veya anakart ustu komponentten gecebilir.");
                    break;

                case AndroidIssueArea.Charging:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Sarj / batarya zinciri",
                        "kablo/adaptor -> USB/Type-C soket -> CC/VBUS/data/ESD -> sarj entegresi -> batarya NTC/ID/data -> PMIC/power path -> CPU boot izinleri",
                        "Sarj soketi veya batarya denenmisse VBUS, CC, NTC/ID ve sarj entegresi cevresi olculmeden kesin parca soylenmemelidir.");
                    break;

                case AndroidIssueArea.Touch:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Dokunmatik zinciri",
                        "touch panel -> ekran/touch flex -> touch IC -> VDD/IOVDD/reset/interrupt -> I2C/SPI data hatti -> CPU hatti -> firmware/driver",
                        "Ekran veya touch denenmisse soket, touch besleme, interrupt/reset ve data hatti kontrolu oncelikli olur; sivi/oksit ghost touch uretebilir.");
                    break;

                case AndroidIssueArea.Display:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Goruntu / ekran zinciri",
                        "ekran -> ekran soketi/FPC -> backlight/display beslemeleri -> MIPI DSI data/clock -> display IC/PMIC hatti -> CPU/GPU/display driver",
                        "Ekran denenmisse backlight/display voltaji, MIPI hatti ve cihazin aslinda boot edip etmedigi ayrilmalidir.");
                    break;

                case AndroidIssueArea.BootStorage:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Boot / storage zinciri",
                        "batarya/ana besleme -> PMIC power sekansi -> CPU/RAM init -> UFS/eMMC besleme/clock/reset/data -> bootloader/vendor/modem/firmware -> logo/bootloop davranisi",
                        "Logo/reset/EDL/BROM davranisinda yazilim ve storage birlikte degerlendirilir; CPU alti soguk lehim en son, olcumle desteklenirse aday olur.");
                    break;

                case AndroidIssueArea.Network:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Sebeke / RF zinciri",
                        "SIM/anten -> alt board/flex -> RF switch/PA/LNA -> baseband beslemeleri -> modem firmware/NV/EFS -> CPU/baseband haberlesmesi",
                        "IMEI, baseband ve sinyal ayri okunmalidir; EFS/NV, anten yolu ve RF beslemeleri olculmeden anakart karari verilmemelidir.");
                    break;

                case AndroidIssueArea.Sensor:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "Sensor zinciri",
                        "sensor/flex -> soket -> VDD/IOVDD -> I2C/SPI/interrupt -> sensor hub/CPU -> HAL/driver",
                        "Sensor parcasi denenmisse data hatti, besleme ve sensor hub/CPU haberlesmesi model bazli kontrol edilmelidir.");
                    break;

                case AndroidIssueArea.UsbPc:
                    AddComponentChain(
                        areas,
                        checks,
                        separation,
                        warnings,
                        context,
                        "USB / PC baglanti zinciri",
                        "USB soket -> D+/D-/CC hatlari -> ESD/USB switch -> sarj entegresi/USB PHY -> CPU USB controller -> driver/boot modu",
                        "PC gormeme durumunda sadece driver denmemeli; soket ve data hatti olculup boot modu davranisiyla ayrim yapilmalidir.");
                    break;
            }
        }

        // Added once, after every chain, and only when at least one issue was recognised.
        warnings.Add("Model semasi/boardview olmadan SelriZa kesin entegre ismi vermemelidir; dogru yonlendirme hat zinciri ve olcum sirasi uzerinden yapilir.");
    }

    /// <summary>
    /// Adds guidance from at most three built-in cases whose score passes the threshold. Each match
    /// adds one line each to areas, checks and separation. A single warning then reflects how
    /// strong the best match is.
    /// </summary>
    private static void AddApprovedCaseRules(
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings,
        AndroidDiagnosticContext context)
    {
        // GetKnownCaseMatches already sorts by score, highest first, so Take(3) keeps the three
        // best. The same case never appears twice.
        List<AndroidKnownCaseMatch> matches = GetKnownCaseMatches(context).Take(3).ToList();
        if (matches.Count == 0)
        {
            warnings.Add("Benzer yerleşik kural bulunamadı; genel kontrol zinciri uygulanır. Bu analizde doğrulanmış onarım veritabanı kullanılmadı.");
            return;
        }

        foreach (AndroidKnownCaseMatch match in matches)
        {
            areas.Add($"Genel kural örneği: {match.Case.Title}. Kontrol zinciri: {match.Case.FaultChain}.");
            checks.Add("Vaka kontrol sirasi: " + match.Case.CheckOrder);
            separation.Add("Vaka ayrimi: " + match.Case.SeparationRule);
        }

        // matches[0] is the highest score, and the list is known to be non-empty here. For
        // example, a score of 88 gives the "similar rule found" warning, while 60 gives the
        // medium-similarity warning.
        if (matches[0].Score >= 85)
        {
            warnings.Add("Benzer bir genel kural bulundu; bu eşleşme doğrulanmış onarım kaydı veya kesin parça teşhisi değildir.");
        }
        else
        {
            warnings.Add("Vaka benzerligi orta seviyede; bu kayit sadece kontrol sirasi icin kullanilmali, parca karari icin yeterli degildir.");
        }
    }

    /// <summary>
    /// Puts the evidence-reading order at the front of checks and the chain-not-part rule at the
    /// front of separation. Any later Insert(0) from another method will sit above these lines.
    /// </summary>
    private static void AddEvidenceSafetyRules(
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings,
        AndroidDiagnosticContext context)
    {
        // This list is built before the early return, but it is only used on the path where at
        // least one issue exists.
        string missingEvidence = BuildMissingEvidenceList(context);
        checks.Insert(0, "Kanita gore dogrulama: once kullanici notu/medya davranisi, sonra model-chipset, sonra akim, PC modu, termal gozlem ve denenen parca bilgisi birlikte okunmalidir.");
        separation.Insert(0, "Sonuc parca adi degil aday zincirdir; kesin karar icin parca/soket, besleme, reset/clock, data/iletisim, ara komponent ve en son CPU/BGA sirasi korunmalidir.");

        // With no recognised issue, the low-evidence area and warning are placed first and the
        // method stops. The missing-evidence, multi-issue, test-status and RF lines are then
        // skipped.
        if (context.Issues.Count == 0)
        {
            areas.Insert(0, "Kesin ariza grubu okunamadi: kullanici notu, belirti, akim, PC modu veya medya kaniti eksik. Sistem bu durumda parca soylemez.");
            warnings.Insert(0, "Dusuk kanit: kategori/belirti yetersizken SelriZa sadece olcum istegi verir, kesin parca veya entegre sonucu uretmez.");
            return;
        }

        // The missing-evidence summary becomes the first warning. BuildAiInterpretation quotes
        // warnings[0] as its limit line, so this line is the one that will appear there.
        warnings.Insert(0, "Eksik doğrulamalar: " + missingEvidence + ". Beyan ve genel kural eşleşmesi elektriksel ölçüm değildir.");
        // Three or more issue groups at once trigger the shared-supply or flex warning. Two or
        // fewer do not.
        if (context.Issues.Count > 2)
        {
            warnings.Add("Birden fazla ariza grubu ayni anda okundu; bu durum genelde ortak besleme, modele ait ortak IO, flex/soket, sivi/oksit veya PMIC/CPU haberlesme hattina isaret edebilir. Tek modul degisimiyle karar verilmemeli.");
        }

        // Whether a keyword hits depends on HasAny over the normalized evidence text. Some of
        // these words are short, such as "gps".
        if (HasAny(context.NormalizedEvidence, new[] { "izin", "permission", "restricted", "osrestricted", "not supported", "desteklemiyor", "environment", "ortam", "gps", "gnss", "biometric", "parmak izi" }))
        {
            warnings.Add("APK/donanim testi notu: izin eksik, OS kisiti, ortam gerekli veya cihaz desteklemiyor durumlari FAIL sayilmaz; PASS/FAIL karari kullanici onayi ve tekrar testle ayrilmalidir.");
        }

        // Only adds an RF cross-check when RF-related words appear in the evidence. It does not
        // depend on whether Network was detected as an issue.
        if (HasAny(context.NormalizedEvidence, new[] { "rf", "sebeke", "baseband", "imei", "sim", "sinyal", "rsrp", "rsrq", "sinr" }))
        {
            checks.Add("RF dogrulama: tek dBm degeriyle karar verilmez; SIM, IMEI/baseband, operator kaydi, RAT/band, RSRP/RSRQ/SINR, arama ve mobil data birlikte kontrol edilmelidir.");
        }
    }

    /// <summary>
    /// Prepends one line each to areas, checks and separation. If this runs after
    /// AddEvidenceSafetyRules, these lines push that method's front lines down to second place.
    /// </summary>
    private static void AddDecisionConfidenceRules(
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings,
        AndroidDiagnosticContext context)
    {
        areas.Insert(0, "Sonuç düzeyi: ölçümle doğrulanacak arıza hattı; form ve notlardan parça güven puanı hesaplanmaz.");
        checks.Insert(0, "Eksik doğrulamalar: " + BuildMissingEvidenceList(context) + ".");
        separation.Insert(0, "Beyan ve genel kural eşleşmesi kesin parça teşhisi değildir; ölçüm ve karşılaştırma gereklidir.");
    }

    /// <summary>
    /// Scores every built-in case against the context and keeps those scoring 45 or more. Example:
    /// a BootStorage context with "xiaomi", "qualcomm", "logo", "bootloop" and "edl" in the
    /// evidence and a known model scores 32 + 18 + 12 + 21 + 5 = 88 for the first case.
    /// </summary>
    private static List<AndroidKnownCaseMatch> GetKnownCaseMatches(AndroidDiagnosticContext context)
    {
        List<AndroidKnownCaseMatch> matches = new();

        foreach (AndroidKnownFaultCase knownCase in BuiltInFaultCases)
        {
            int score = 0;
            // A case with a null Issue applies to any context. A case with an issue is skipped
            // unless the context contains that issue, so the base 32 points mean the issue area
            // matched.
            if (knownCase.Issue is not null && !context.Issues.Contains(knownCase.Issue.Value))
            {
                continue;
            }

            score += 32;
            // Keywords of one character are ignored. The lookbehind only requires that no
            // lowercase ASCII letter or digit comes right before the keyword; there is no check
            // after it, so "poco" also hits inside a longer word. "mi " carries its own trailing
            // space.
            if (knownCase.BrandKeywords.Any(k => k.Length > 1 && Regex.IsMatch(context.NormalizedEvidence, "(?<![a-z0-9])" + Regex.Escape(k))))
            {
                score += 18;
            }

            // A case with no platform keywords always gets these 12 points. This makes the generic
            // cases easier to reach than the platform-specific ones.
            if (knownCase.PlatformKeywords.Length == 0 || HasAny(context.NormalizedEvidence, knownCase.PlatformKeywords))
            {
                score += 12;
            }

            // This is a case-insensitive substring count, so short keywords such as "cc" or "tp"
            // also hit inside other words. Each hit is worth 7 points, capped at 28. For example,
            // 5 hits give 35, which is capped to 28.
            int keywordHits = knownCase.EvidenceKeywords.Count(keyword => context.NormalizedEvidence.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            score += Math.Min(28, keywordHits * 7);

            if (context.ModelProfile.IsKnown)
            {
                score += 5;
            }

            if (context.HasReplacementEvidence)
            {
                score += 5;
            }

            // The base 32 alone is not enough. A matched case needs at least 13 more points, for
            // example 12 platform points plus one keyword hit, which gives 51.
            if (score >= 45)
            {
                // The largest possible sum is 32 + 18 + 12 + 28 + 5 + 5 = 100, so the cap only
                // guards future score changes.
                matches.Add(new AndroidKnownCaseMatch(knownCase, Math.Min(100, score)));
            }
        }

        // Ties in score are broken by title, ignoring case. This keeps the order stable between
        // runs, and AddApprovedCaseRules and BuildAiInterpretation depend on that order.
        return matches
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Case.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds the narrative lines and a fixed-form service note. Form fields are included only when
    /// they are set and are not the "Bilinmiyor" placeholder. The top match is recomputed here
    /// independently of AddApprovedCaseRules. Candidate chains are matched against the areas text,
    /// and the first three checks and the first warning are quoted, so this must run after the rule
    /// methods have filled the lists.
    /// </summary>
    private static AndroidAiInterpretation BuildAiInterpretation(
        AndroidDiagnosticContext context,
        string model,
        string chipset,
        string symptom,
        string measurement,
        string current,
        string pcMode,
        string heat,
        IReadOnlyList<string> areas,
        IReadOnlyList<string> checks,
        IReadOnlyList<string> separation,
        IReadOnlyList<string> warnings)
    {
        // Issue titles come from GetIssueTitle, the same source BuildAiCandidateChains uses to
        // search the areas text.
        string issueText = context.Issues.Count == 0
            ? "net ariza grubu yok"
            : string.Join(", ", context.Issues.Select(GetIssueTitle));
        string missingEvidence = BuildMissingEvidenceList(context);
        // Only the single best case is used here, even when AddApprovedCaseRules reported up to
        // three.
        AndroidKnownCaseMatch? topCase = GetKnownCaseMatches(context).FirstOrDefault();

        List<string> narrativeParts = new()
        {
            "Kaynak: form / gözlem beyanı; ölçümle doğrulanmış parça sonucu değildir.",
            $"Okunan ariza grubu: {issueText}.",
            $"Profil: {model} / {chipset} / {context.ModelProfile.MatchLevel}."
        };

        // The test is Contains, not equality, so any value that includes "Bilinmiyor" anywhere is
        // dropped from the narrative.
        if (!string.IsNullOrWhiteSpace(symptom) && !symptom.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
        {
            narrativeParts.Add($"Belirti kaniti: {symptom}.");
        }

        if (!string.IsNullOrWhiteSpace(measurement) && !measurement.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
        {
            narrativeParts.Add($"Olcum tipi: {measurement}.");
        }

        if (!string.IsNullOrWhiteSpace(current) && !current.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
        {
            narrativeParts.Add($"Akim kaniti: {current}.");
        }

        if (!string.IsNullOrWhiteSpace(pcMode) && !pcMode.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
        {
            narrativeParts.Add($"PC/boot modu kaniti: {pcMode}.");
        }

        if (!string.IsNullOrWhiteSpace(heat) && !heat.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
        {
            narrativeParts.Add($"Termal kanit: {heat}.");
        }

        if (HasChargingThermalWarning(context.NormalizedEvidence))
        {
            narrativeParts.Add("Not kaniti: sarj takilinca sicaklik/thermal uyari bilgisi NTC-ID ve USB/charger path zincirini one aldi.");
        }

        if (context.EliminatedParts.Count > 0)
        {
            // Duplicates are removed here, ignoring case. The separation line written by
            // AddAndroidDiagnosticChainRules lists the parts without removing duplicates.
            narrativeParts.Add($"Denendiği bildirilen parça: {string.Join(", ", context.EliminatedParts.Distinct(StringComparer.OrdinalIgnoreCase))}.");
        }

        if (topCase is null)
        {
            narrativeParts.Add("Doğrulanmış onarım vakası kullanılmadı; genel kontrol kuralları uygulandı.");
        }
        else
        {
            narrativeParts.Add($"Benzer genel kural örneği: {topCase.Case.Title}; doğrulanmış onarım vakası değildir.");
        }

        // At most three candidate chains are quoted, one per issue in issue order, so a fourth
        // issue gets no chain line.
        foreach (string candidate in BuildAiCandidateChains(context, areas).Take(3))
        {
            narrativeParts.Add(candidate);
        }

        // Only the first three non-blank checks are quoted. Because several methods insert at
        // index 0, these are usually the evidence-order lines, not the per-issue chains.
        narrativeParts.AddRange(checks
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Take(3)
            .Select(x => "Siradaki olcum: " + x));
        narrativeParts.Add($"Eksik kanit: {missingEvidence}.");
        // Only the first warning is quoted; see the Insert(0) calls in AddEvidenceSafetyRules.
        if (warnings.Count > 0)
        {
            narrativeParts.Add($"AI siniri: {warnings[0]}");
        }

        // The service note repeats the issue text and missing evidence in one fixed sentence,
        // independent of the narrative list.
        string serviceNarrative = $" Kural yorum katmanı: {issueText} için ölçümle doğrulanacak kontrol sırası. " +
                                  $"Eksik kanit: {missingEvidence}. " +
                                  "Son karar parca adi degil; parca/soket, besleme, reset/clock, data/iletisim, ara komponent ve en son CPU/BGA sirasi korunmalidir.";

        return new AndroidAiInterpretation(narrativeParts, serviceNarrative);
    }

    /// <summary>
    /// Only the service note is returned; the narrative lines are not part of this guidance text.
    /// </summary>
    private static string BuildAiGuidanceNote(AndroidAiInterpretation interpretation)
    {
        return interpretation.ServiceNarrative;
    }

    /// <summary>
    /// A lazy iterator: it runs only when the caller enumerates it. With no issues it yields one
    /// prompt asking for more data. Otherwise it yields one line per issue, using the first area
    /// line that mentions the issue title and falling back to a re-measure sentence when no area
    /// line does.
    /// </summary>
    private static IEnumerable<string> BuildAiCandidateChains(AndroidDiagnosticContext context, IReadOnlyList<string> areas)
    {
        if (context.Issues.Count == 0)
        {
            yield return "Aday zincir: belirti yetersiz; once model, akim, PC modu ve denenen parca bilgisi tamamlanmali.";
            yield break;
        }

        // Every chain line gets the same label, because ResolveEvidenceLevel ignores the context.
        string confidence = ResolveEvidenceLevel(context);
        foreach (AndroidIssueArea issue in context.Issues)
        {
            string title = GetIssueTitle(issue);
            string? matched = areas.FirstOrDefault(x => x.Contains(title, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(matched))
            {
                matched = title + " zinciri kanitlarla yeniden olculmeli.";
            }

            yield return "Kontrol zinciri (" + confidence + "): " + matched;
        }
    }

    /// <summary>
    /// Returns one fixed label whatever the evidence is.
    /// </summary>
    private static string ResolveEvidenceLevel(AndroidDiagnosticContext context)
    {
        return "Ölçümle doğrulanacak";
    }

    /// <summary>
    /// Builds the semicolon-separated missing-evidence text. It always starts with the
    /// board-reference item, adds a symptom item when specific symptom evidence is absent, then one
    /// verification item for each of the first two issues. Example: two issues and a weak symptom
    /// give four items.
    /// </summary>
    private static string BuildMissingEvidenceList(AndroidDiagnosticContext context)
    {
        List<string> missing = new() { "tam model ve kart revizyonuna ait hat referansı" };
        if (!HasSpecificSymptomEvidence(context))
        {
            missing.Add("tekrarlanabilir belirti");
        }

        // Only the first two issues get a verification item, so a third issue is left out of this
        // list.
        foreach (AndroidIssueArea issue in context.Issues.Take(2))
        {
            missing.Add(IssueVerification(issue));
        }

        // Count is still 1 only when symptom evidence was present and there are no issues. A
        // generic measurement item is then added so the text never holds the reference item alone.
        if (missing.Count == 1)
        {
            missing.Add("ilgili hatta ait ölçüm ve karşılaştırma");
        }

        return string.Join("; ", missing);
    }

    /// <summary>
    /// Returns the eight built-in cases. Each has a title, an issue area, three keyword arrays
    /// scored by GetKnownCaseMatches, and three guidance texts. No case is tied to PowerNoBoot or
    /// Sensor, so those issues never produce a case match.
    /// </summary>
    private static IReadOnlyList<AndroidKnownFaultCase> BuildBuiltInFaultCases()
    {
        List<AndroidKnownFaultCase> cases = new();

        // Platform keywords are non-empty here, so the 12 platform points need a chipset word in
        // the evidence. Current readings such as "0.03a" count as evidence keyword hits.
        cases.Add(new AndroidKnownFaultCase(
            "Xiaomi/POCO logo-reset ve dusuk akim storage zinciri",
            AndroidIssueArea.BootStorage,
            new[] { "xiaomi", "redmi", "poco", "mi " },
            new[] { "qualcomm", "snapdragon", "mtk", "mediatek" },
            new[] { "logo", "bootloop", "reset", "0.03a", "0.06a", "9008", "edl", "brom", "preloader", "ufs", "emmc" },
            "batarya/PMIC power sequence -> RAM init -> UFS/eMMC VCC/VCCQ/clock/reset/data -> firmware/vendor/modem -> CPU-storage haberlesmesi",
            "Once batarya ve ana besleme, sonra PMIC rail, sonra UFS/eMMC besleme-clock-reset-data, sonra PC modu ve firmware denenmelidir.",
            "EDL/BROM/Fastboot varsa CPU tamamen olu kabul edilmez; storage/firmware ve power sequence ayrimi yapilir."));

        // The one-letter brand entries "a", "m" and "s" never score, because of the length filter
        // in GetKnownCaseMatches. Only "samsung", "sm-" and "galaxy" can add the brand points.
        cases.Add(new AndroidKnownFaultCase(
            "Samsung sarj almiyor sub-board/OVP/IF-PMIC zinciri",
            AndroidIssueArea.Charging,
            new[] { "samsung", "sm-", "galaxy", "a", "m", "s" },
            new[] { "exynos", "qualcomm", "mtk" },
            new[] { "sarj", "charging", "type-c", "vbus", "cc", "batarya", "ntc", "ovp", "if-pmic", "sub board", "main flex" },
            "USB soket/sub PBA -> main flex -> VBUS/CC/ESD/OVP -> IF-PMIC/charger -> BAT_ID/BAT_NTC -> PMIC power path",
            "Soket ve sub-board gorsel kontrolunden sonra VBUS, CC1/CC2, OVP/ESD, IF-PMIC/charger ve batarya ID/NTC olculmelidir.",
            "Samsung cihazda sarj arizasi sadece soket degildir; sub-board, main flex, OVP ve IF-PMIC ayrimi yapilir."));

        // This case and the remaining generic ones have an empty platform list, so any context
        // with the matching issue starts at 44 points. That is one point below the threshold, so
        // any further point-earning signal, such as a brand keyword, a known model or replacement
        // evidence, admits it.
        cases.Add(new AndroidKnownFaultCase(
            "Kamera denendi ama acilmiyor data/besleme zinciri",
            AndroidIssueArea.Camera,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "kamera", "camera", "on kamera", "arka kamera", "denendi", "degisti", "camera failed", "siyah ekran" },
            "kamera modul -> soket/FPC -> AVDD/DVDD/IOVDD -> MCLK/RESET/I2C -> CSI/MIPI -> camera LDO/switch -> ISP/CPU haberlesmesi",
            "Modul denendiyse besleme voltajlari, MCLK, reset, I2C ve CSI hatlari olculmeden CPU/ISP karari verilmemelidir.",
            "Uyumlu sağlam kamera modülüyle aynı arıza sürüyorsa soket, besleme ve haberleşme zinciri ölçümle incelenir."));

        cases.Add(new AndroidKnownFaultCase(
            "Ses/mikrofon parca denendi audio bias/data zinciri",
            AndroidIssueArea.Audio,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "mikrofon", "mic", "ses", "audio", "ahize", "hoparlor", "denendi", "degisti", "bias", "codec" },
            "mikrofon/hoparlor/ahize -> alt board/flex -> MIC_BIAS/amp supply -> PDM/I2S/PCM data-clock -> audio codec/amp -> CPU/audio DSP",
            "Parca denenmisse MIC_BIAS, audio supply, PDM/I2S/PCM data-clock, codec/amp ve flex/soket izi kontrol edilmelidir.",
            "Ses arizasinda hangi kanal bozuk bilgisi olmadan tek parca verilmez; mikrofon, ahize, zil ve codec yolu ayrilir."));

        cases.Add(new AndroidKnownFaultCase(
            "Goruntu yok ama cihaz boot ediyor display/MIPI zinciri",
            AndroidIssueArea.Display,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "goruntu yok", "display yok", "ekran yok", "backlight", "mipi", "lcd", "amoled", "adb", "ses geliyor" },
            "ekran -> soket/FPC -> backlight/bias/ELVDD/ELVSS -> MIPI DSI clock/data -> panel reset/TE -> display driver/CPU",
            "Cihaz boot ediyor mu ayrildiktan sonra display besleme, backlight/bias, MIPI DSI, reset ve TE hatlari olculmelidir.",
            "Boot yoksa power/storage; boot var ama goruntu yoksa display hattina oncelik verilir."));

        cases.Add(new AndroidKnownFaultCase(
            "PC hic gormuyor USB data/boot modu zinciri",
            AndroidIssueArea.UsbPc,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "pc gormuyor", "pc hic gormuyor", "usb gormuyor", "d+", "d-", "cc", "adb", "mtp", "driver" },
            "USB soket -> D+/D-/CC/ID -> ESD/USB switch -> Type-C/charger IC -> USB PHY -> CPU USB controller -> driver/boot modu",
            "Driver denemeden once soket, D+/D-, CC1/CC2, ESD/USB switch ve boot modu tepkisi olculmelidir.",
            "PC gormeme hem driver hem donanim olabilir; akim ve boot modu olmadan yazilim atma karari verilmez."));

        // The evidence keywords include "wifi" and "bluetooth", so those words raise this case's
        // score once the Network issue is present.
        cases.Add(new AndroidKnownFaultCase(
            "Sebeke/IMEI/baseband RF ayrim zinciri",
            AndroidIssueArea.Network,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "sebeke", "imei", "baseband", "sim", "wifi", "bluetooth", "rf", "ucus modu", "sinyal yok" },
            "SIM/anten -> sub board/flex -> RF switch/PA/LNA -> RF PMIC/baseband supply -> RFFE bus -> modem firmware/NV/EFS",
            "Once IMEI/baseband var mi, sonra SIM hatlari, anten yolu, RF besleme ve modem/NV ayrimi kontrol edilmelidir.",
            "IMEI yoksa RF parca degil modem/NV/baseband; IMEI varsa anten/RF yol ayrimi one alinir."));

        cases.Add(new AndroidKnownFaultCase(
            "Touch parca denendi I2C/SPI/reset zinciri",
            AndroidIssueArea.Touch,
            new[] { "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor" },
            Array.Empty<string>(),
            new[] { "dokunmatik", "touch", "ghost touch", "basmiyor", "tp", "denendi", "degisti", "i2c", "spi" },
            "touch panel -> FPC/soket -> touch VDD/IOVDD -> TP_RST/TP_INT -> I2C/SPI data-clock -> touch IC/CPU",
            "Panel denendiyse touch besleme, reset, interrupt, I2C/SPI ve FPC/soket oksit kontrol edilmelidir.",
            "Uyumlu sağlam panel karşılaştırmasında arıza sürerse soket, data ve besleme hattı ölçümle incelenir."));

        // The list is stored as the static read-only field and never changed afterwards.
        return cases;
    }
}
