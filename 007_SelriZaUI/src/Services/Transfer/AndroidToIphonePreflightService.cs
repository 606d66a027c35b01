/*
 * Runs ADB commands to check whether an Android-to-Android transfer can start, and turns the
 * output into a list of named checks with Ready, Warning or Blocked states. DetectDevicesAsync
 * parses `adb devices` to list the connected phones. RunAsync then calls ReadAndroid for the
 * source phone, which reads the inventory and size estimate. After that it calls
 * ReadTargetAndroid, which compares the target's free space against that estimate, so this order
 * of calls matters. Each step appends checks to the result object that is passed in. All device
 * commands go through the single AdbSimpleService field, so every call uses one shared ADB
 * wrapper.
 */
using System.Text.RegularExpressions;
using SelriZa.Device.Services;
using SelriZa.UI.Models.Transfer;

namespace SelriZa.UI.Services.Transfer;

/// <summary>
/// Android/iOS erisimi olmadan once read-only hazirlik bilgilerini toplar.
/// Bu asamada hicbir cihaz verisi degistirilmez, yedek veya geri yukleme yapilmaz.
/// </summary>
public sealed class AndroidToIphonePreflightService
{
    /// <summary>
    /// The only channel to the devices; every ADB command in this class, for the source, the target
    /// or device listing, goes through this instance.
    /// </summary>
    private readonly AdbSimpleService _adb = new();

    public Task<TransferDeviceDetectionResult> DetectDevicesAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = new TransferDeviceDetectionResult();
            // Keeps every non-empty line of `adb devices` except its header, so lines in any state
            // (device, unauthorized, offline) stay in rawDevices.
            var rawDevices = _adb.Run("devices")
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Only lines ending in whitespace plus "device" count as authorized; for example
            // "R58M\tdevice" matches but "R58M\tunauthorized" does not.
            var device = rawDevices
                .Where(x => Regex.IsMatch(x, @"\sdevice$"))
                .ToList();
            foreach (var raw in rawDevices)
            {
                // Splits on spaces and tabs, so parts[0] is the serial and parts[1] the state;
                // lines with fewer than two tokens are skipped.
                var parts = raw.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var authorized = string.Equals(parts[1], "device", StringComparison.OrdinalIgnoreCase);
                    result.AndroidDevices.Add(new DetectedAndroidTransferDevice
                    {
                        Serial = parts[0],
                        Authorized = authorized,
                        Model = authorized ? Clean(_adb.Run($"-s {parts[0]} shell getprop ro.product.model")) : "Android"
                    });
                }
            }

            // Connected means at least one listed line in any state, while Authorized requires at
            // least one line in the "device" state.
            result.AndroidConnected = rawDevices.Count > 0;
            result.AndroidAuthorized = device.Count > 0;
            if (device.Count == 1)
            {
                // With exactly one authorized phone, its model is shown directly; with several,
                // the detail asks the user to pick the source and target.
                result.AndroidModel = result.AndroidDevices.First(x => x.Authorized).Model;
                result.AndroidDetail = $"{result.AndroidModel} - ADB hazir";
            }
            else if (device.Count > 1)
            {
                result.AndroidModel = $"{device.Count} Android cihaz";
                result.AndroidDetail = "Kaynak ve hedef cihaz secimi yapin";
            }
            else if (rawDevices.Any(x => x.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)))
            {
                // Reached only when no phone is authorized and some line says unauthorized; with
                // no phones at all, AndroidDetail is left as it was initialized.
                result.AndroidDetail = "Android bulundu - USB izni bekleniyor";
            }

            cancellationToken.ThrowIfCancellationRequested();
            // iPhone fields are always set to fixed values here; no iOS device is queried.
            result.IphoneConnected = false;
            result.IphoneDetail = "Android hedef cihazi bekleniyor";
            return result;
        }, cancellationToken);
    }

    /// <summary>
    /// Runs the source checks first, then the target checks, so that the target storage check can
    /// use the inventory and size that ReadAndroid filled in; it finishes by adding the selection
    /// and WhatsApp notes and the summary.
    /// </summary>
    public async Task<AndroidToIphonePreflightResult> RunAsync(
        bool iphoneSetupReady,
        bool samePhoneNumber,
        bool isAndroidTarget,
        string? sourceSerial,
        string? targetSerial,
        TransferSelectionOptions selection,
        CancellationToken cancellationToken)
    {
        var result = new AndroidToIphonePreflightResult
        {
            SourceSerial = sourceSerial,
            TargetSerial = targetSerial,
            IsAndroidTarget = isAndroidTarget,
            Selection = selection
        };

        await Task.Run(() => ReadAndroid(result), cancellationToken);
        if (isAndroidTarget)
        {
            await Task.Run(() => ReadTargetAndroid(result), cancellationToken);
        }
        else
        {
            // When the target is not an Android phone, a Blocked check is added and no target
            // command is run.
            Add(result, "Hedef Android", "Bu merkez sadece Android'den Android'e aktarim icin kullanilir.", TransferCheckState.Blocked);
        }

        if (!selection.AnySelected)
        {
            Add(result, "Aktarim secimi", "En az bir veri turu secilmelidir.", TransferCheckState.Blocked);
        }

        // This check is always added as a Warning, whichever selection is made; only the wording
        // depends on whether WhatsApp media is selected.
        Add(result, "WhatsApp ve hesaplar",
            selection.WhatsAppMedia
                ? "WhatsApp medya dosyalari kopyalanir. Sohbet gecmisi, hesaplar ve uygulama oturumlari Android guvenligi nedeniyle otomatik tasinmaz."
                : "WhatsApp medya secili degil. Hesaplar ve uygulama oturumlari Android guvenligi nedeniyle otomatik tasinmaz.",
            TransferCheckState.Warning);

        // Must come after every Add call, because CanContinue is read from the result once all
        // checks are in place.
        result.Summary = result.CanContinue
            ? "Kontroller tamam. Program secilen verileri otomatik sirayla tasir."
            : "Aktarim baslatilamadi. Engel durumlarini giderip yeniden deneyin.";
        return result;
    }

    private void ReadTargetAndroid(AndroidToIphonePreflightResult result)
    {
        var target = result.TargetSerial;
        var connected = IsAuthorizedDeviceConnected(target);
        // A target is valid only if its serial is non-blank, differs from the source (ignoring
        // case) and is listed as authorized.
        var valid = !string.IsNullOrWhiteSpace(target)
            && !string.Equals(result.SourceSerial, target, StringComparison.OrdinalIgnoreCase)
            && connected;
        Add(result, "Hedef Android", string.IsNullOrWhiteSpace(target) || string.Equals(result.SourceSerial, target, StringComparison.OrdinalIgnoreCase)
            ? "Kaynak cihazdan farkli, yetkili bir hedef Android secilmelidir."
            : connected ? $"Hedef Android ADB hazir: {target}" : "Secilen hedef Android bagli degil veya USB izni yok.", valid ? TransferCheckState.Ready : TransferCheckState.Blocked);
        // Stops after the Blocked check, so no command is sent to an invalid or missing target.
        if (!valid) return;
        result.TargetAndroidModel = Clean(RunTarget(result, "shell getprop ro.product.model"));
        result.TargetAndroidVersion = Clean(RunTarget(result, "shell getprop ro.build.version.release"));
        Add(result, "Hedef cihaz", $"{result.TargetAndroidModel} / Android {result.TargetAndroidVersion}", TransferCheckState.Ready);
        var battery = RunTarget(result, "shell dumpsys battery");
        var match = Regex.Match(battery, @"level:\s*(\d+)", RegexOptions.IgnoreCase);
        // Reads the number after "level:"; for example "level: 37" gives 37, which is below 40 and
        // so produces a Warning. When nothing matches, -1 is used, which also gives a Warning.
        var level = match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : -1;
        Add(result, "Hedef Android pil", level >= 0 ? $"Pil seviyesi %{level}." : "Pil seviyesi okunamadi; aktarim sirasinda sarjda tutun.", level >= 40 ? TransferCheckState.Ready : TransferCheckState.Warning);
        result.TargetFreeBytes = ReadAvailableBytes(result);
        // Only applies when user apps are selected: 50 MiB per app, with a floor of 256 MiB. For
        // example, 3 apps need 150 MiB, so the floor of 256 MiB is used.
        var appAllowance = result.Selection.UserApps ? Math.Max(result.UserAppCount * 50L * 1024L * 1024L, 256L * 1024L * 1024L) : 0;
        // Adds a 10% margin to the estimate, plus the app allowance, with a floor of 256 MiB. For
        // example, 2048 MiB plus 204.8 MiB plus 256 MiB gives about 2508.8 MiB.
        var required = Math.Max(result.EstimatedBytes + result.EstimatedBytes / 10L + appAllowance, 256L * 1024L * 1024L);
        // A free-space value of zero or less (unreadable) still passes as Ready; only a readable
        // value smaller than the required amount blocks the transfer.
        Add(result, "Hedef Android depolama", result.TargetFreeBytes > 0
            ? $"Bos alan: {AndroidToIphonePreparationService.FormatBytes(result.TargetFreeBytes)} | Gerekli tahmini: {AndroidToIphonePreparationService.FormatBytes(required)}"
            : "Bos alan okunamadi; aktarim oncesi hedef cihaz depolamasini kontrol edin.",
            result.TargetFreeBytes <= 0 || result.TargetFreeBytes >= required ? TransferCheckState.Ready : TransferCheckState.Blocked);
    }

    private void ReadAndroid(AndroidToIphonePreflightResult result)
    {
        // A blank source serial blocks at once, and no inventory is read.
        if (string.IsNullOrWhiteSpace(result.SourceSerial))
        {
            Add(result, "Kaynak Android", "Yetkili kaynak Android secilmedi.", TransferCheckState.Blocked);
            return;
        }

        var connectedDevices = _adb.Run("devices")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(x => !x.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase))
            .Where(x => Regex.IsMatch(x, @"\sdevice$"))
            .ToList();
        // The serial must be followed by a tab or a space, so serial "ABC" does not match the line
        // "ABCD\tdevice".
        if (!connectedDevices.Any(line => line.StartsWith(result.SourceSerial + "\t", StringComparison.OrdinalIgnoreCase)
                                       || line.StartsWith(result.SourceSerial + " ", StringComparison.OrdinalIgnoreCase)))
        {
            Add(result, "Android ADB baglantisi", "Secilen kaynak Android yetkili degil veya baglantisi kesildi.", TransferCheckState.Blocked);
            return;
        }

        Add(result, "Android ADB baglantisi", "Secilen kaynak Android yetkili ve hazir.", TransferCheckState.Ready);
        result.AndroidModel = Clean(RunSource(result, "shell getprop ro.product.model"));
        result.AndroidVersion = Clean(RunSource(result, "shell getprop ro.build.version.release"));
        Add(result, "Android cihaz", $"{result.AndroidModel} / Android {result.AndroidVersion}", TransferCheckState.Ready);

        var battery = RunSource(result, "shell dumpsys battery");
        var match = Regex.Match(battery, @"level:\s*(\d+)", RegexOptions.IgnoreCase);
        var level = match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : -1;
        // The source needs at least 50% battery for Ready, which is stricter than the target's
        // 40%.
        Add(result, "Android pil", level >= 0 ? $"Pil seviyesi %{level}." : "Pil seviyesi okunamadi; cihazi sarja baglayin.", level >= 50 ? TransferCheckState.Ready : TransferCheckState.Warning);

        // WhatsApp sohbetleri/hesaplari otomatik tasinmaz; paket sadece telefonda
        // kurulu olmasi bekleniyorsa raporlanir (secim yoksa kontrol edilmez).
        if (result.Selection.WhatsAppMedia)
        {
            CheckPackage(result, "WhatsApp", "com.whatsapp", false);
        }

        // Fills the counts, UserAppCount and EstimatedBytes that ReadTargetAndroid later uses.
        ReadTransferInventory(result);

        // Keeps only the last line of the df output, which is the data row under the header; it is
        // shown as raw text and always as a Warning.
        var storage = Clean(RunSource(result, "shell df -k /data"))
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault() ?? string.Empty;
        Add(result, "Android depolama", string.IsNullOrWhiteSpace(storage) ? "Depolama bilgisi okunamadi; hedef cihaz bos alani elle kontrol edilmeli." : storage, TransferCheckState.Warning);
    }

    private void ReadTransferInventory(AndroidToIphonePreflightResult result)
    {
        // Each contact appears as one "Row:" line in the content query output, so the contact
        // count is the number of those lines.
        var contacts = RunSource(result, "shell content query --uri content://com.android.contacts/contacts --projection _id");
        result.ContactCount = contacts
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.TrimStart().StartsWith("Row:", StringComparison.OrdinalIgnoreCase));

        // Once DCIM/Pictures/Movies altindaki tum dosyalari topla, fotograf ve
        // videoyu daha sonra uzantiya gore ayir.
        var mediaList = RunSource(result, "shell \"find /sdcard/DCIM /sdcard/Pictures /sdcard/Movies -type f 2>/dev/null\"")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.StartsWith("/", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Files whose extension is in neither list are left out of both counts.
        result.PhotoCount = mediaList.Count(IsPhoto);
        result.VideoCount = mediaList.Count(IsVideo);

        // Both WhatsApp media roots are searched, but only files with a photo or video extension
        // are counted.
        var whatsApp = RunSource(result, "shell \"find /sdcard/Android/media/com.whatsapp/WhatsApp/Media /sdcard/WhatsApp/Media -type f 2>/dev/null\"");
        result.WhatsAppMediaCount = whatsApp
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.StartsWith("/", StringComparison.Ordinal) && (IsPhoto(line) || IsVideo(line)));
        // Counts every file in each folder, of any type.
        result.DownloadFileCount = CountRemoteFiles(result, "/sdcard/Download");
        result.DocumentFileCount = CountRemoteFiles(result, "/sdcard/Documents");
        result.MusicFileCount = CountRemoteFiles(result, "/sdcard/Music");
        result.UserAppCount = CountUserApps(result);

        // If nothing is selected, the path list is empty, du is skipped and EstimatedBytes keeps
        // its earlier value.
        var sizePaths = BuildSelectedSizePaths(result.Selection);
        if (sizePaths.Count > 0)
        {
            var sizeLines = RunSource(result, $"shell \"du -sk {string.Join(" ", sizePaths)} 2>/dev/null\"");
            // Takes the first token of each du line, which is a size in KiB, and converts it to
            // bytes. For example, "1234\t/sdcard/DCIM" adds 1,263,616 bytes. Lines that cannot be
            // parsed are ignored.
            result.EstimatedBytes = sizeLines
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
                .Where(value => long.TryParse(value, out _))
                .Sum(value => long.Parse(value!) * 1024L);
        }

        // The inventory is Ready if any count is above zero; otherwise it is only a Warning, not
        // Blocked.
        Add(
            result,
            "Aktarilacak veri envanteri",
            $"Rehber: {result.ContactCount} | Fotograf: {result.PhotoCount} | Video: {result.VideoCount} | WhatsApp medya: {result.WhatsAppMediaCount} | Download: {result.DownloadFileCount} | Belgeler: {result.DocumentFileCount} | Muzik: {result.MusicFileCount} | User app: {result.UserAppCount} | Tahmini: {AndroidToIphonePreparationService.FormatBytes(result.EstimatedBytes)}",
            result.PhotoCount + result.VideoCount + result.ContactCount + result.WhatsAppMediaCount + result.DownloadFileCount + result.DocumentFileCount + result.MusicFileCount + result.UserAppCount > 0
                ? TransferCheckState.Ready
                : TransferCheckState.Warning);
    }

    private int CountRemoteFiles(AndroidToIphonePreflightResult result, string remotePath)
    {
        // Errors go to /dev/null, and only lines that start with "/" are counted, so a missing
        // folder counts as 0.
        return RunSource(result, $"shell \"find {remotePath} -type f 2>/dev/null\"")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.StartsWith("/", StringComparison.Ordinal));
    }

    private int CountUserApps(AndroidToIphonePreflightResult result)
    {
        // `pm list packages -3` lists third-party packages, one "package:" line each.
        return RunSource(result, "shell pm list packages -3")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Count(line => line.StartsWith("package:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps each selected data type to its storage folders in a fixed order; these are the same
    /// roots that the counting commands search.
    /// </summary>
    internal static IReadOnlyList<string> BuildSelectedSizePaths(TransferSelectionOptions selection)
    {
        var paths = new List<string>();
        if (selection.Photos) { paths.Add("/sdcard/DCIM"); paths.Add("/sdcard/Pictures"); }
        if (selection.Videos) { paths.Add("/sdcard/Movies"); }
        if (selection.WhatsAppMedia) { paths.Add("/sdcard/Android/media/com.whatsapp/WhatsApp/Media"); paths.Add("/sdcard/WhatsApp/Media"); }
        if (selection.Downloads) { paths.Add("/sdcard/Download"); }
        if (selection.Documents) { paths.Add("/sdcard/Documents"); }
        if (selection.Music) { paths.Add("/sdcard/Music"); }
        return paths;
    }

    private void CheckPackage(AndroidToIphonePreflightResult result, string name, string packageName, bool required)
    {
        // `pm path` prints a "package:" line only when the package is installed.
        var path = Clean(RunSource(result, $"shell pm path {packageName}"));
        var found = path.Contains("package:", StringComparison.OrdinalIgnoreCase);
        // A missing package is Blocked only when required is true; otherwise it is a Warning.
        Add(result, name, found ? $"{name} Android cihazda kurulu." : $"{name} Android cihazda bulunamadi.", found ? TransferCheckState.Ready : required ? TransferCheckState.Blocked : TransferCheckState.Warning);
    }

    /// <summary>
    /// Checks are appended in call order, so the list shows the order in which the steps ran.
    /// </summary>
    private static void Add(AndroidToIphonePreflightResult result, string name, string detail, TransferCheckState state)
    {
        result.Checks.Add(new TransferPreflightCheck { Name = name, Detail = detail, State = state });
    }

    private static string Clean(string value)
    {
        // Empty or whitespace-only output becomes "-", so the displayed model and version fields
        // are never blank.
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Replace("\r", string.Empty).Trim();
    }

    private string RunSource(AndroidToIphonePreflightResult result, string arguments)
    {
        // Adds `-s serial` so the command reaches the chosen phone even when several are
        // connected.
        return _adb.Run($"-s {result.SourceSerial} {arguments}");
    }

    private string RunTarget(AndroidToIphonePreflightResult result, string arguments)
    {
        return _adb.Run($"-s {result.TargetSerial} {arguments}");
    }

    /// <summary>
    /// Reads `df -k /sdcard` and takes the fourth column (Available, in KiB) of the last line. For
    /// example, "/dev/fuse 1000 600 400 60% /storage" gives 409,600 bytes. It returns 0 when the
    /// value cannot be parsed.
    /// </summary>
    private long ReadAvailableBytes(AndroidToIphonePreflightResult result)
    {
        var line = Clean(RunTarget(result, "shell df -k /sdcard")).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (string.IsNullOrWhiteSpace(line)) return 0;
        var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 4 && long.TryParse(parts[3], out var available) ? available * 1024L : 0;
    }

    private bool IsAuthorizedDeviceConnected(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return false;
        // The regex is anchored and the serial is escaped, so the whole line must be exactly this
        // serial, then whitespace, then "device".
        return _adb.Run("devices")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Any(line => Regex.IsMatch(line, "^" + Regex.Escape(serial) + @"\s+device$"));
    }

    /// <summary>
    /// Extensions are compared ignoring case, so ".JPG" counts as a photo.
    /// </summary>
    private static bool IsPhoto(string path) => new[] { ".jpg", ".jpeg", ".png", ".heic", ".webp", ".bmp" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    private static bool IsVideo(string path) => new[] { ".mp4", ".mov", ".3gp", ".mkv", ".avi", ".webm" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}
