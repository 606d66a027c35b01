/*
 * Turns parsed hardware-test log entries into findings, each with a risk level and with technician
 * and customer notes. Evaluate runs a fixed sequence of rule methods that all append to one shared
 * findings list. First come rules that look for one specific entry, then per-entry rules for
 * permission, environment, unsupported, manual and timeout outcomes, then pass summaries, and last
 * a catch-all for remaining failures. The per-entry loops and the catch-all skip any entry whose
 * RawLine is already the Evidence of an earlier finding, so call order decides which rule claims a
 * log line. Keyword checks go through Contains, which is case-insensitive and treats a null
 * message as no match.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

/// <summary>
/// Holds no fields and every helper is static, so one instance can evaluate any number of logs;
/// Evaluate is the only public entry point.
/// </summary>
public class HardwareTestRuleEngine
{
    /// <summary>
    /// Returns an empty list for an empty input, because every rule finds nothing to match.
    /// </summary>
    public List<HardwareTestFinding> Evaluate(IReadOnlyList<HardwareTestLogEntry> entries)
    {
        var findings = new List<HardwareTestFinding>();
        var rawText = string.Join("\n", entries.Select(x => x.Message));
        // Any passing entry whose message mentions "fingerprint" or "parmak" counts. This flag
        // only changes the title chosen by the biometric permission rule.
        var hasFingerprintPass = entries.Any(x => x.Status == HardwareTestStatus.Pass && (Contains(x.Message, "fingerprint") || Contains(x.Message, "parmak")));

        // The order below matters: rules that claim a specific line run before the per-entry
        // loops. For example, a Bluetooth entry with status PermissionMissing becomes
        // BLUETOOTH_RESTRICTED first, and AddPermissionMissing then skips that same RawLine.
        AddMic2Fail(entries, findings);
        AddBiometricPermission(entries, findings, hasFingerprintPass);
        AddRfSimAbsent(entries, findings);
        AddBaseband(entries, findings);
        AddGpsSkipped(entries, findings);
        AddBluetoothRestricted(entries, findings);
        AddPermissionMissing(entries, findings);
        AddEnvironmentRequired(entries, findings);
        AddNotSupported(entries, findings);
        AddManualRequired(entries, findings);
        AddTimeouts(entries, findings);
        AddStoragePass(entries, findings);
        AddCpuRamPass(entries, findings);
        AddWifiPass(entries, findings);
        AddSensorInventory(entries, findings);
        // Runs last so that only Fail lines not already explained by an earlier rule become
        // generic hardware findings.
        AddGenericFailures(entries, findings, rawText);

        // Drops findings whose RuleId and Evidence match case-insensitively, keeping the first one
        // added, because GroupBy keeps groups in first-occurrence order.
        return findings
            .GroupBy(x => x.RuleId + "|" + x.Evidence, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
    }

    private static void AddMic2Fail(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Only the first failing entry counts; the match is a substring match, so "Mic 2" also
        // matches a message containing "mic 21". Its RawLine then keeps AddGenericFailures from
        // adding a second finding for it.
        var mic2 = entries.FirstOrDefault(x => Contains(x.Message, "Mic 2") && x.Status == HardwareTestStatus.Fail);
        if (mic2 is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "MIC_2_FAIL",
            Category = HardwareTestCategory.AudioMicrophone,
            Status = HardwareTestStatus.Fail,
            RiskLevel = HardwareTestRiskLevel.High,
            Title = "Ikinci mikrofon kanalinda bulgu",
            Evidence = mic2.RawLine,
            TechnicianNote = "Ikinci mikrofon kanali icin mikrofon deligi/mesh, soket, flex ve ilgili hat olcumle dogrulanmali. Tek log satiriyla kesin parca adi yazilmamali.",
            CustomerNote = "Cihazin ikinci mikrofon kanalinda servis kontrolu gerektiren bulgu var."
        });
    }

    private static void AddBiometricPermission(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings, bool hasFingerprintPass)
    {
        // Matches a message with the permission text at any status, or a Biometrics entry marked
        // PermissionMissing. The claimed line is later skipped by AddPermissionMissing.
        var entry = entries.FirstOrDefault(x =>
            Contains(x.Message, "USE_BIOMETRIC permission")
            || (x.Category == HardwareTestCategory.Biometrics && x.Status == HardwareTestStatus.PermissionMissing));
        if (entry is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "BIOMETRIC_PERMISSION_FAIL",
            Category = HardwareTestCategory.Biometrics,
            Status = HardwareTestStatus.PermissionMissing,
            RiskLevel = HardwareTestRiskLevel.OsRestricted,
            Title = hasFingerprintPass ? "Biyometri testi izin nedeniyle sinirli" : "Biyometri testi uygulama izni nedeniyle tamamlanamadi",
            Evidence = entry.RawLine,
            TechnicianNote = "Parmak izi icin uygulama/manifest izni veya Android biometric API erisimi eksik olabilir. Bu sonuc donanim arizasi degil; sistem ayarlarindan kayit ve kilit acma testiyle dogrulanmali.",
            CustomerNote = "Parmak izi testi izin/kisit nedeniyle tamamlanamadi; donanim arizasi olarak yorumlanmadi."
        });
    }

    private static void AddRfSimAbsent(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Matches at any status, including Pass. Claiming the line here keeps
        // AddEnvironmentRequired from adding a generic environment finding for it.
        var rf = entries.FirstOrDefault(x => Contains(x.Message, "SIM=ABSENT") || Contains(x.Message, "SIM yok"));
        if (rf is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "RF_SIM_ABSENT",
            Category = HardwareTestCategory.CellularRf,
            Status = HardwareTestStatus.EnvironmentRequired,
            RiskLevel = HardwareTestRiskLevel.TestEnvironment,
            Title = "RF testi SIM kart olmadan alinmis",
            Evidence = rf.RawLine,
            TechnicianNote = "SIM kart yokken RF icin kesin ariza karari verilmez. Aktif SIM, operator kaydi, sinyal seviyesi, arama ve mobil data ile tekrar test alinmali.",
            CustomerNote = "Sebeke testi SIM kart olmadan yapildigi icin kesin sonuc verilemedi."
        });
    }

    private static void AddBaseband(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // A "Baseband=" entry counts only when a usable value can be read, so a placeholder such
        // as "Baseband=N/A" produces no finding.
        var baseband = entries.FirstOrDefault(x => Contains(x.Message, "Baseband=") && HasReadableBasebandValue(x));
        if (baseband is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "RF_BASEBAND_AVAILABLE",
            Category = HardwareTestCategory.CellularRf,
            Status = HardwareTestStatus.CapabilityOnly,
            RiskLevel = HardwareTestRiskLevel.Info,
            Title = "Baseband bilgisi okunuyor",
            Evidence = baseband.RawLine,
            TechnicianNote = "Baseband okunuyor; bu tek basina RF PASS degildir. RF karari SIM, operator kaydi, sinyal seviyesi, arama ve mobil data testiyle verilmeli.",
            CustomerNote = "Sebeke yazilim bilgisi okunabildi; kesin sebeke karari icin SIM ve saha testi gerekir."
        });
    }

    /// <summary>
    /// The Detail field wins when it is non-blank. Otherwise the text after the first "Baseband="
    /// in the message is used: "RF Baseband= g123" gives " g123", trimmed to "g123", which is
    /// readable. A non-blank Detail of "-" returns false even when the message carries a value.
    /// </summary>
    private static bool HasReadableBasebandValue(HardwareTestLogEntry entry)
    {
        var value = entry.Detail;
        if (string.IsNullOrWhiteSpace(value))
        {
            var markerIndex = entry.Message.IndexOf("Baseband=", StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
                value = entry.Message[(markerIndex + "Baseband=".Length)..];
        }

        // Blank or whitespace-only values, including an empty tail after the marker, are
        // unreadable.
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value.Trim();

        // Known placeholder words are rejected only when they are the whole value, compared
        // without regard to case.
        return !value.Equals("-", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("null", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("unavailable", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("not available", StringComparison.OrdinalIgnoreCase)
            && !value.Equals("n/a", StringComparison.OrdinalIgnoreCase);
    }

    private static void AddGpsSkipped(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // An entry must mention GPS or belong to the GpsGnss category, must not be Pass, and must
        // be Skipped, EnvironmentRequired or Timeout or carry a no-fix keyword. For example, a GPS
        // entry with status Timeout is reported here as EnvironmentRequired, and AddTimeouts then
        // skips its line.
        var gps = entries.FirstOrDefault(x =>
            (Contains(x.Message, "GPS/GNSS") || Contains(x.Message, "GPS:") || x.Category == HardwareTestCategory.GpsGnss)
            && x.Status != HardwareTestStatus.Pass
            && (x.Status == HardwareTestStatus.Skipped || x.Status == HardwareTestStatus.EnvironmentRequired || x.Status == HardwareTestStatus.Timeout || Contains(x.Message, "fix tamamlanmadi") || Contains(x.Message, "no fix") || Contains(x.Message, "uydu")));
        if (gps is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "GPS_SKIPPED_NO_FIX",
            Category = HardwareTestCategory.GpsGnss,
            Status = HardwareTestStatus.EnvironmentRequired,
            RiskLevel = HardwareTestRiskLevel.TestEnvironment,
            Title = "GPS testi ortam nedeniyle tamamlanamadi",
            Evidence = gps.RawLine,
            TechnicianNote = "GPS/GNSS icin konum izni, konum servisi ve acik alan gerekir. Kapali ortam veya fix timeout donanim arizasi olarak yazilmamali.",
            CustomerNote = "GPS testi ortam sartlari nedeniyle tamamlanamadi."
        });
    }

    private static void AddBluetoothRestricted(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Only entries that OS restriction or a missing permission blocked qualify; a Bluetooth
        // Fail line falls through to the generic rule.
        var bluetooth = entries.FirstOrDefault(x => Contains(x.Message, "Bluetooth") && (x.Status == HardwareTestStatus.RestrictedByOs || x.Status == HardwareTestStatus.PermissionMissing));
        if (bluetooth is null) return;

        findings.Add(new HardwareTestFinding
        {
            RuleId = "BLUETOOTH_RESTRICTED",
            Category = HardwareTestCategory.WifiBluetooth,
            Status = bluetooth.Status,
            RiskLevel = HardwareTestRiskLevel.OsRestricted,
            Title = "Bluetooth testi izin veya sistem kisiti nedeniyle sinirli",
            Evidence = bluetooth.RawLine,
            TechnicianNote = "Android 12+ Bluetooth tarama/baglanti izinleri ve discovery zaman asimi donanim arizasi gibi yorumlanmamali. Eslesme ve yakin cihaz testiyle dogrulanmali.",
            CustomerNote = "Bluetooth testi izin veya sistem kisiti nedeniyle sinirli tamamlandi."
        });
    }

    private static void AddPermissionMissing(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Besides the PermissionMissing status, any entry whose message contains a permission
        // keyword qualifies, whatever its status.
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.PermissionMissing || IsPermissionBlocked(x)))
        {
            // Also compares against findings added earlier in this same loop, so two entries with
            // the same RawLine yield one finding.
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase)))
                continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "PERMISSION_MISSING_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.PermissionMissing,
                RiskLevel = HardwareTestRiskLevel.OsRestricted,
                Title = entry.TestName + " testi izin eksigi nedeniyle tamamlanamadi",
                Evidence = entry.RawLine,
                TechnicianNote = "Bu sonuc donanim arizasi degil. Ilgili Android izni verilmeden veya manifest izni eklenmeden kesin test sonucu uretilmemeli.",
                CustomerNote = "Bu test izin eksigi nedeniyle tamamlanamadi; donanim arizasi olarak yorumlanmadi."
            });
        }
    }

    private static void AddEnvironmentRequired(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // The keyword route excludes passing entries, but the EnvironmentRequired status alone is
        // enough.
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.EnvironmentRequired || (x.Status != HardwareTestStatus.Pass && IsEnvironmentBlocked(x))))
        {
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase)))
                continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "ENVIRONMENT_REQUIRED_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.EnvironmentRequired,
                RiskLevel = HardwareTestRiskLevel.TestEnvironment,
                Title = entry.TestName + " testi ortam kosulu nedeniyle sinirli",
                Evidence = entry.RawLine,
                TechnicianNote = "Test ortami veya yardimci kosul eksik oldugu icin kesin ariza karari verilmemeli. Uygun ortam/SIM/aksesuar ile tekrar test alinmali.",
                CustomerNote = "Bu test ortam kosulu nedeniyle kesin tamamlanamadi."
            });
        }
    }

    private static void AddNotSupported(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Lines claimed earlier, for example one already taken as a permission finding, are
        // skipped.
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.NotSupported))
        {
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase)))
                continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "NOT_SUPPORTED_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.NotSupported,
                RiskLevel = HardwareTestRiskLevel.Info,
                Title = entry.TestName + " donanimi cihazda desteklenmiyor",
                Evidence = entry.RawLine,
                TechnicianNote = "Cihaz donanim/ozellik listesinde bu test desteklenmiyor. Ariza olarak yazilmamali.",
                CustomerNote = "Bu ozellik cihaz tarafindan desteklenmedigi icin test edilmedi."
            });
        }
    }

    private static void AddManualRequired(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // IsManualConfirmationTest does not look at status, so even a Pass entry whose name and
        // message match its keywords is reported as ManualRequired.
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.ManualRequired || IsManualConfirmationTest(x)))
        {
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase)))
                continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "MANUAL_REQUIRED_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.ManualRequired,
                RiskLevel = HardwareTestRiskLevel.TestEnvironment,
                Title = entry.TestName + " testi kullanici onayi gerektiriyor",
                Evidence = entry.RawLine,
                TechnicianNote = "Bu test otomatik kesin sonuc vermez. Kullanici/teknisyen onayi olmadan PASS veya FAIL karari uretilmemeli.",
                CustomerNote = "Bu test icin kullanici onayi gerektigi icin kesin sonuc uretilmedi."
            });
        }
    }

    private static void AddTimeouts(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Keyword matches count at any status, including Pass. An entry whose GPS line was already
        // reported stays out through the evidence check below.
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.Timeout || Contains(x.Message, "timeout") || Contains(x.Message, "zaman asimi")))
        {
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase)))
                continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "TIMEOUT_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.Timeout,
                RiskLevel = HardwareTestRiskLevel.TestEnvironment,
                Title = entry.TestName + " testi zaman asimina dustu",
                Evidence = entry.RawLine,
                TechnicianNote = "Timeout tek basina donanim arizasi degildir; izin, ortam, kullanici aksiyonu ve tekrar test ile dogrulanmali.",
                CustomerNote = "Bu test zaman asimi nedeniyle kesin tamamlanamadi."
            });
        }
    }

    private static void AddStoragePass(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Storage and Wi-Fi each take only the first passing entry with their marker text.
        var storage = entries.FirstOrDefault(x => Contains(x.Message, "UFS/Depolama") && x.Status == HardwareTestStatus.Pass);
        if (storage is null) return;

        findings.Add(BuildInfo(
            "STORAGE_PASS",
            HardwareTestCategory.CpuRamStorage,
            "Depolama testi basarili",
            storage.RawLine,
            "Depolama okuma/yazma ve dogrulama basarili.",
            "Depolama birimi temel testte saglikli gorunuyor."));
    }

    /// <summary>
    /// Both a passing CPU entry and a passing RAM entry must exist; if either is missing, no
    /// summary is added.
    /// </summary>
    private static void AddCpuRamPass(IReadOnlyList<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        var cpu = entries.FirstOrDefault(x => Contains(x.Message, "CPU:") && x.Status == HardwareTestStatus.Pass);
        var ram = entries.FirstOrDefault(x => Contains(x.Message, "RAM:") && x.Status == HardwareTestStatus.Pass);
        if (cpu is null || ram is null) return;

        findings.Add(BuildInfo(
            "CPU_RAM_PASS",
            HardwareTestCategory.CpuRamStorage,
            "CPU ve RAM testleri basarili",
            cpu.RawLine + " | " + ram.RawLine,
            "Temel performans bilesenleri testten gecti.",
            "Islemci ve bellek testleri basarili."));
    }

    private static void AddWifiPass(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        var wifi = entries.FirstOrDefault(x => Contains(x.Message, "Wi-Fi") && x.Status == HardwareTestStatus.Pass);
        if (wifi is null) return;

        findings.Add(BuildInfo(
            "WIFI_PASS",
            HardwareTestCategory.WifiBluetooth,
            "Wi-Fi testi basarili",
            wifi.RawLine,
            "Wi-Fi tarama/erisim testi basarili gorunuyor.",
            "Wi-Fi testi basarili tamamlandi."));
    }

    private static void AddSensorInventory(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings)
    {
        // Grouping by the message with spaces removed and taking one group means at most one
        // inventory finding. That finding comes from the first matching entry, since GroupBy keeps
        // first-occurrence order.
        foreach (var sensor in entries.Where(x => Contains(x.Message, "Sensor Envanteri")).GroupBy(x => NormalizeSensorEvidence(x.Message), StringComparer.OrdinalIgnoreCase).Select(x => x.First()).Take(1))
        {
            findings.Add(BuildInfo(
                "SENSOR_INVENTORY_PASS",
                HardwareTestCategory.Sensors,
                "Sensor envanteri ozetlendi",
                BuildSensorSummary(sensor.Message),
                "Sensor envanteri sadece donanim listesi bilgisidir; belirli sensor icin canli event testi gerekir.",
                "Sensor listesi kontrol edildi; kesin sensor arizasi karari icin hedefli test gerekir."));
        }
    }

    private static void AddGenericFailures(IEnumerable<HardwareTestLogEntry> entries, List<HardwareTestFinding> findings, string rawText)
    {
        foreach (var entry in entries.Where(x => x.Status == HardwareTestStatus.Fail))
        {
            // Mic 2 and other lines claimed by earlier rules are skipped here.
            if (findings.Any(x => string.Equals(x.Evidence, entry.RawLine, StringComparison.OrdinalIgnoreCase))) continue;
            // Only Fail entries reach this point, so the status list in IsNonHardwareBlocked
            // cannot match here. What filters are the keyword checks: a Fail line mentioning a
            // permission, environment or manual-confirmation keyword never becomes a hardware
            // fault.
            if (IsNonHardwareBlocked(entry)) continue;

            findings.Add(new HardwareTestFinding
            {
                RuleId = "GENERIC_FAIL_" + SanitizeRuleName(entry.TestName),
                Category = entry.Category,
                Status = HardwareTestStatus.Fail,
                RiskLevel = entry.Category == HardwareTestCategory.Unknown ? HardwareTestRiskLevel.Medium : HardwareTestRiskLevel.High,
                Title = entry.TestName + " testinde bulgu",
                Evidence = entry.RawLine,
                TechnicianNote = "Bu FAIL sonucu ancak izin/ortam/manuel onay engeli yoksa donanim bulgusu sayilmalidir; parca, soket, flex hatti ve test ortami dikkate alinarak tekrar dogrulanmali.",
                CustomerNote = "Bu testte servis kontrolu gerektiren bir bulgu goruldu."
            });
        }
    }

    /// <summary>
    /// Builds the positive, informational findings: the status is always Pass and the risk level is
    /// always Info.
    /// </summary>
    private static HardwareTestFinding BuildInfo(string ruleId, HardwareTestCategory category, string title, string evidence, string technicianNote, string customerNote) => new()
    {
        RuleId = ruleId,
        Category = category,
        Status = HardwareTestStatus.Pass,
        RiskLevel = HardwareTestRiskLevel.Info,
        Title = title,
        Evidence = evidence,
        TechnicianNote = technicianNote,
        CustomerNote = customerNote
    };

    /// <summary>
    /// Counts non-empty parts split on '|', ',' and ';', and sets apart those marked unsupported.
    /// For example, "Sensor Envanteri: accel, gyro | baro=not_supported;" gives count 2, because
    /// the header segment before the first separator is counted too, plus one unsupported part.
    /// </summary>
    private static string BuildSensorSummary(string message)
    {
        var count = 0;
        var unsupported = new List<string>();
        foreach (var part in message.Split('|', ',', ';'))
        {
            var value = part.Trim();
            // Trailing separators or doubled separators produce empty parts, which are ignored.
            if (value.Length == 0) continue;
            if (Contains(value, "not_supported") || Contains(value, "unsupported"))
            {
                unsupported.Add(value);
            }
            else
            {
                count++;
            }
        }

        // With no counted parts the count sentence is omitted and a fixed sentence is used.
        var summary = count > 0
            ? "Sensor envanteri ozet: yaklasik " + count + " kayit degerlendirildi."
            : "Sensor envanteri ozetlendi.";
        if (unsupported.Count > 0)
        {
            // Lists at most five unsupported parts to keep the evidence short.
            summary += " Unsupported alanlar: " + string.Join(" | ", unsupported.Take(5));
        }

        return summary;
    }

    /// <summary>
    /// Removes only the space character before grouping, so messages that differ only in spacing
    /// fall into one group.
    /// </summary>
    private static string NormalizeSensorEvidence(string message) => message.Replace(" ", string.Empty).Trim();

    private static string SanitizeRuleName(string name)
    {
        // char.IsLetterOrDigit keeps non-ASCII letters as well. A name with no letters or digits,
        // such as "--", gives "UNKNOWN".
        var chars = name.Where(char.IsLetterOrDigit).ToArray();
        return chars.Length == 0 ? "UNKNOWN" : new string(chars).ToUpperInvariant();
    }

    /// <summary>
    /// With a null text, the null-conditional yields a null int, and the comparison with zero is
    /// false, so the result is no match.
    /// </summary>
    private static bool Contains(string text, string value) => text?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsNonHardwareBlocked(HardwareTestLogEntry entry)
    {
        // True when the status or the message shows that a permission, the environment, manual
        // confirmation, a timeout or lack of support blocked the test rather than the hardware.
        return entry.Status is HardwareTestStatus.PermissionMissing or HardwareTestStatus.EnvironmentRequired or HardwareTestStatus.ManualRequired
            or HardwareTestStatus.Timeout or HardwareTestStatus.NotSupported or HardwareTestStatus.Skipped or HardwareTestStatus.RestrictedByOs
            || IsEnvironmentBlocked(entry)
            || IsPermissionBlocked(entry)
            || IsManualConfirmationTest(entry);
    }

    /// <summary>
    /// Plain substring checks: "permission" also matches "permissions", and "izin" matches wherever
    /// those letters appear in the message.
    /// </summary>
    private static bool IsPermissionBlocked(HardwareTestLogEntry entry) => Contains(entry.Message, "permission")
        || Contains(entry.Message, "izin")
        || Contains(entry.Message, "denied")
        || Contains(entry.Message, "SecurityException");

    /// <summary>
    /// Covers a missing SIM, no satellite fix, a need for open sky and general environment wording;
    /// "ortam" and "environment" match anywhere in the message.
    /// </summary>
    private static bool IsEnvironmentBlocked(HardwareTestLogEntry entry) => Contains(entry.Message, "SIM=ABSENT")
        || Contains(entry.Message, "no sim")
        || Contains(entry.Message, "sim yok")
        || Contains(entry.Message, "uydu")
        || Contains(entry.Message, "no fix")
        || Contains(entry.Message, "fix tamamlanmadi")
        || Contains(entry.Message, "acik alanda")
        || Contains(entry.Message, "ortam")
        || Contains(entry.Message, "environment");

    /// <summary>
    /// The test name and message are searched together, so a keyword in either one counts.
    /// </summary>
    private static bool IsManualConfirmationTest(HardwareTestLogEntry entry)
    {
        var source = entry.TestName + " " + entry.Message;
        var hardwareTest = Contains(source, "vibration")
            || Contains(source, "vibrator")
            || Contains(source, "titresim")
            || Contains(source, "speaker")
            || Contains(source, "hoparlor")
            || Contains(source, "display")
            || Contains(source, "ekran")
            || Contains(source, "touch")
            || Contains(source, "dokunmatik")
            || Contains(source, "flash")
            || Contains(source, "camera")
            || Contains(source, "kamera");

        // Both kinds of keyword are needed: a "Speaker" test whose message says "user confirm"
        // matches, but a "Speaker" test with no confirmation word does not.
        return hardwareTest && (Contains(source, "manual")
            || Contains(source, "confirm")
            || Contains(source, "onay")
            || Contains(source, "hisset")
            || Contains(source, "goruldu")
            || Contains(source, "user"));
    }
}
