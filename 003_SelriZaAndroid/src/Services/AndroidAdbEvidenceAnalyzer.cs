using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

/// <summary>
/// Turns the reads of a snapshot (live adb or bugreport) into identity fields and findings. A
/// finding names the line it came from; it is a lead to measure, not a diagnosis.
/// </summary>
public static class AndroidAdbEvidenceAnalyzer
{
    private const int MaxFindingsPerRule = 3;

    private static readonly (string[] Sections, Regex Pattern, string Area, string Summary, string NextCheck)[] LineRules =
    [
        (["Logcat", "Kernel"], Rx(@"kernel panic|Internal error: Oops|watchdog (bite|bark)|hard lockup"), "SoC / Kernel", "Kernel panic veya watchdog izi", "CPU/RAM besleme hatları ve ısınma; aynı iz tekrar ediyor mu kontrol edin."),
        (["Logcat", "Kernel"], Rx(@"subsys.?restart|modem (crash|crashed)|mss.*(crash|fatal)|SSR\b"), "Modem / RF", "Modem alt sistemi yeniden başladı", "RF besleme, anten hattı ve modem yazılımı; IMEI/baseband okunuyor mu bakın."),
        (["Logcat", "Kernel", "Thermal"], Rx(@"thermal.*(shutdown|critical)|overheat|over.?temp"), "Isı", "Aşırı ısınma / termal kapanma izi", "Termal kamera ile sıcak bölgeyi bulun, şarj ve PMIC çevresini ölçün."),
        (["Logcat", "Kernel"], Rx(@"(mmc\d|ufs\w*|sd[a-z]).*(I/O error|CRC error|timeout|failed)|blk_update_request: I/O error"), "Depolama", "Depolama (eMMC/UFS) okuma-yazma hatası", "Depolama çipinin sağlığını ve beslemesini kontrol edin; yedek alın."),
        (["Logcat", "Kernel", "Battery"], Rx(@"fuel.?gauge|\bfg_\w*.*(error|fail)|battery.*(missing|not present|id fail)"), "Batarya", "Batarya / fuel gauge hatası", "Batarya konnektörü, BSI/ID hattı ve batarya voltajını ölçün."),
        (["Logcat", "Kernel"], Rx(@"\bOCP\b|over.?current|under.?voltage|\bUVLO\b|pmic.*(fault|error)"), "Güç / PMIC", "Aşırı akım veya düşük voltaj koruması", "Akım çekişi ve PMIC çıkış hatlarını ölçün."),
        (["USB", "Logcat", "Kernel"], Rx(@"usb.*(over.?current|overvoltage|moisture|liquid)|water detected"), "Şarj / USB", "USB portunda sıvı veya aşırı akım algılandı", "Şarj soketini temizleyip kontrol edin; CC/VBUS hatlarını ölçün."),
    ];

    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static void Analyze(AndroidAdbSnapshot snapshot)
    {
        var identity = snapshot.Reads.FirstOrDefault(r => r.Id == "Identity")?.Output ?? "";
        string Prop(string key) => Regex.Match(identity, @"(?m)^\s*\[" + Regex.Escape(key) + @"\]:\s*\[(?<v>[^\]\r\n]*)\]", RegexOptions.None, TimeSpan.FromSeconds(1)).Groups["v"].Value.Trim();
        snapshot.Manufacturer = Prop("ro.product.manufacturer");
        snapshot.Model = Prop("ro.product.model");
        snapshot.AndroidVersion = Prop("ro.build.version.release");
        snapshot.BootReason = Prop("ro.boot.bootreason");
        snapshot.BootCompleted = Prop("sys.boot_completed");

        var findings = new List<AndroidAdbFinding>();
        if (Regex.IsMatch(snapshot.BootReason, "panic|watchdog|wdog|thermal|ocp|uvlo|undervolt|kernel", RegexOptions.IgnoreCase))
            findings.Add(new("Açılış", "Son yeniden başlatma nedeni donanım/kernel kaynaklı görünüyor", "Identity", "ro.boot.bootreason=" + snapshot.BootReason, "Aynı nedenle tekrar başlıyor mu izleyin; besleme ve ısınmayı ölçün."));

        AddBatteryFindings(snapshot, findings);
        AddStorageFindings(snapshot, findings);
        foreach (var (sections, pattern, area, summary, nextCheck) in LineRules)
        {
            var lines = snapshot.Reads.Where(r => sections.Contains(r.Id) && r.Status == AndroidReadStatus.Read)
                .SelectMany(r => r.Output.Split('\n').Select(line => (r.Id, Line: line.Trim())))
                .Where(x => pattern.IsMatch(x.Line))
                .Take(MaxFindingsPerRule)
                .ToList();
            if (lines.Count > 0)
                findings.Add(new(area, summary, string.Join(", ", lines.Select(x => x.Id).Distinct()), string.Join(Environment.NewLine, lines.Select(x => x.Line)), nextCheck));
        }

        snapshot.Findings = findings;
    }

    /// <summary>dumpsys battery: health 3-7 is a fault code, temperature is in tenths of a degree.</summary>
    private static void AddBatteryFindings(AndroidAdbSnapshot snapshot, List<AndroidAdbFinding> findings)
    {
        var battery = snapshot.Reads.FirstOrDefault(r => r.Id == "Battery" && r.Status == AndroidReadStatus.Read)?.Output;
        if (battery is null)
            return;
        int? Value(string key) => int.TryParse(Regex.Match(battery, @"(?m)^\s*" + key + @":\s*(?<v>-?\d+)").Groups["v"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

        var health = Value("health");
        if (health is >= 3 and <= 7)
        {
            var name = health switch { 3 => "aşırı ısınma", 4 => "ölü", 5 => "aşırı voltaj", 6 => "belirsiz arıza", _ => "soğuk" };
            findings.Add(new("Batarya", "Batarya sağlığı: " + name, "Battery", "health: " + health, "Batarya voltajı ve şarj IC'sini ölçün; batarya değişimiyle doğrulayın."));
        }

        if (Value("temperature") is int temperature and >= 450)
            findings.Add(new("Batarya", $"Batarya sıcaklığı yüksek ({temperature / 10.0:0.0} °C)", "Battery", "temperature: " + temperature, "Şarj sırasında ısınan bölgeyi termal kamera ile bulun."));

        if (Regex.IsMatch(battery, @"(?m)^\s*present:\s*false"))
            findings.Add(new("Batarya", "Batarya algılanmıyor", "Battery", "present: false", "Batarya konnektörü ve BSI/ID hattını kontrol edin."));
    }

    /// <summary>df: a mounted data or system partition that is 95% full or more.</summary>
    private static void AddStorageFindings(AndroidAdbSnapshot snapshot, List<AndroidAdbFinding> findings)
    {
        var storage = snapshot.Reads.FirstOrDefault(r => r.Id == "Storage" && r.Status == AndroidReadStatus.Read)?.Output ?? "";
        foreach (Match match in Regex.Matches(storage, @"(?m)^.*\s(?<use>\d{1,3})%\s+(?<mount>/data|/system|/)\s*$"))
        {
            if (int.Parse(match.Groups["use"].Value, CultureInfo.InvariantCulture) >= 95)
                findings.Add(new("Depolama", $"{match.Groups["mount"].Value} bölümü %{match.Groups["use"].Value} dolu", "Storage", match.Value.Trim(), "Yer açın; yavaşlama ve açılış sorunları doluluktan olabilir."));
        }
    }

    /// <summary>
    /// True when the snapshot has a model and the form's model names the same device, ignoring case,
    /// spaces and dashes (one may contain the other, e.g. "A525F" and "SM-A525F").
    /// </summary>
    public static bool MatchesModel(AndroidAdbSnapshot? snapshot, string? formModel)
    {
        static string Normalize(string? value) => new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        var form = Normalize(formModel);
        var model = Normalize(snapshot?.Model);
        return form.Length > 0 && model.Length > 0 && (model.Contains(form) || form.Contains(model) || Normalize(snapshot!.DisplayModel).Contains(form));
    }

    public static string BuildReport(AndroidAdbSnapshot snapshot, bool includeRaw)
    {
        var builder = new StringBuilder();
        builder.AppendLine("ANDROID ADB / LOG BULGULARI");
        builder.AppendLine("Kaynak: " + snapshot.Source);
        if (!string.IsNullOrWhiteSpace(snapshot.SourceHash)) builder.AppendLine("SHA-256: " + snapshot.SourceHash);
        builder.AppendLine("Okuma: " + snapshot.ReadAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AppendLine($"Cihaz: {(snapshot.HasIdentity ? snapshot.DisplayModel : "model okunamadı")} · Android {snapshot.AndroidVersion} · Seri: {snapshot.Serial}");
        builder.AppendLine("Açılış nedeni: " + (string.IsNullOrWhiteSpace(snapshot.BootReason) ? "-" : snapshot.BootReason));
        builder.AppendLine();
        builder.AppendLine($"BULGULAR ({snapshot.Findings.Count})");
        if (snapshot.Findings.Count == 0) builder.AppendLine("Okunan kaynaklarda bilinen bir arıza izi bulunmadı. Bu, arızanın olmadığı anlamına gelmez.");
        foreach (var finding in snapshot.Findings)
        {
            builder.AppendLine($"- {finding.Area}: {finding.Summary} [{finding.Source}]");
            builder.AppendLine("  Kanıt: " + finding.Evidence.Replace(Environment.NewLine, Environment.NewLine + "         "));
            builder.AppendLine("  Sonraki kontrol: " + finding.NextCheck);
        }

        builder.AppendLine();
        builder.AppendLine("KAYNAKLAR");
        foreach (var read in snapshot.Reads)
            builder.AppendLine($"- {read.Id}: {read.Status}{(read.Truncated ? " (kısaltıldı)" : "")}{(string.IsNullOrWhiteSpace(read.Error) ? "" : " · " + read.Error)}");

        if (includeRaw)
        {
            foreach (var read in snapshot.Reads.Where(r => !string.IsNullOrWhiteSpace(r.Output)))
            {
                builder.AppendLine();
                builder.AppendLine($"===== {read.Id} =====");
                builder.AppendLine(read.Output.TrimEnd());
            }
        }

        return builder.ToString();
    }
}
