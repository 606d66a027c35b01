using System.Globalization;
using SelriZa.Android.Services;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;
using SelriZa.Device.Services;
using SelriZa.UI.Models.Transfer;

namespace SelriZa.UI.Services.Transfer;

/// <summary>
/// Prepares an Android phone's data for moving to an iPhone (or another Android phone) after the
/// preflight has passed.
/// </summary>
public partial class AndroidToIphonePreparationService
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>Binary units with one decimal, e.g. 1536 gives "1.5 KB"; zero or less gives "0 B".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes <= 0)
            return "0 B";

        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < SizeUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return unit == 0 ? $"{bytes} B" : value.ToString("0.#", CultureInfo.InvariantCulture) + " " + SizeUnits[unit];
    }

    private const string ContactsFileName = "contacts.json";
    private const string AppsFolderName = "Apps";
    private readonly AdbSimpleService _adb = new();

    /// <summary>
    /// Copies what the preflight selected from the source phone into a new dated folder under
    /// <paramref name="folder"/>: the phone's folders file by file (keeping their paths), the
    /// contacts and the user apps' APKs.
    /// </summary>
    public async Task<AndroidTransferResult> PrepareAsync(string folder, AndroidToIphonePreflightResult? preflight, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (preflight is null || !preflight.CanContinue)
            return new AndroidTransferResult { Message = "Once aktarim kontrolunu calistirin; kontroller gecmeden yedek alinmaz." };

        var serial = preflight.SourceSerial;
        var backupFolder = Path.Combine(folder, $"SelriZa-Android-{string.Concat(preflight.AndroidModel.Select(c => char.IsLetterOrDigit(c) ? c : '_'))}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backupFolder);
        var result = new AndroidTransferResult { BackupFolder = backupFolder };

        foreach (var remoteFolder in AndroidToIphonePreflightService.BuildSelectedSizePaths(preflight.Selection))
        {
            var files = _adb.Run($"-s {serial} shell \"find {remoteFolder} -type f 2>/dev/null\"")
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith('/'));
            foreach (var remoteFile in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var localFile = Path.Combine(backupFolder, remoteFile.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
                progress?.Report("Kopyalaniyor: " + remoteFile);
                await Task.Run(() => _adb.Run($"-s {serial} pull \"{remoteFile}\" \"{localFile}\""), cancellationToken);
            }
        }

        if (preflight.Selection.Contacts)
        {
            progress?.Report("Rehber aliniyor...");
            var device = new DeviceInfo { AdbDeviceId = serial, ConnectionType = DeviceConnectionType.Adb };
            var contacts = await Task.Run(() => new AndroidContactService().ExportContacts(device, Path.Combine(backupFolder, ContactsFileName)), cancellationToken);
            progress?.Report(contacts.Message);
        }

        if (preflight.Selection.UserApps)
        {
            var appsFolder = Directory.CreateDirectory(Path.Combine(backupFolder, AppsFolderName)).FullName;
            var packages = _adb.Run($"-s {serial} shell pm list packages -3")
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith("package:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line["package:".Length..].Trim());
            foreach (var package in packages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // pm path prints the base APK first; split APKs are not copied.
                var apk = _adb.Run($"-s {serial} shell pm path {package}")
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(line => line.StartsWith("package:", StringComparison.OrdinalIgnoreCase))?["package:".Length..].Trim();
                if (apk is null)
                    continue;
                progress?.Report("Uygulama aliniyor: " + package);
                await Task.Run(() => _adb.Run($"-s {serial} pull \"{apk}\" \"{Path.Combine(appsFolder, package + ".apk")}\""), cancellationToken);
            }
        }

        result.PreparedBytes = Directory.EnumerateFiles(backupFolder, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
        result.Success = true;
        result.Message = $"Guvenlik kopyasi hazir: {backupFolder} ({FormatBytes(result.PreparedBytes)}).";
        return result;
    }

    /// <summary>
    /// Backs up the source phone into <paramref name="cacheRoot"/>, then writes the copied files to
    /// the same paths on the target phone, imports the contacts and installs the APKs there.
    /// </summary>
    public async Task<AndroidTransferResult> TransferAndroidToAndroidAsync(string cacheRoot, AndroidToIphonePreflightResult preflight, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var result = await PrepareAsync(cacheRoot, preflight, progress, cancellationToken);
        if (!result.Success)
            return result;

        var target = preflight.TargetSerial;
        var contactsFile = Path.Combine(result.BackupFolder, ContactsFileName);
        var appsFolder = Path.Combine(result.BackupFolder, AppsFolderName);
        foreach (var localFile in Directory.EnumerateFiles(result.BackupFolder, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (localFile == contactsFile || localFile.StartsWith(appsFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            var remoteFile = "/" + Path.GetRelativePath(result.BackupFolder, localFile).Replace(Path.DirectorySeparatorChar, '/');
            progress?.Report("Hedefe yaziliyor: " + remoteFile);
            var output = await Task.Run(() => _adb.Run($"-s {target} push \"{localFile}\" \"{remoteFile}\""), cancellationToken);
            if (output.Contains("pushed", StringComparison.OrdinalIgnoreCase))
                result.PushedBytes += new FileInfo(localFile).Length;
        }

        if (File.Exists(contactsFile))
        {
            progress?.Report("Rehber hedefe aktariliyor...");
            var device = new DeviceInfo { AdbDeviceId = target, ConnectionType = DeviceConnectionType.Adb };
            var import = await Task.Run(() => new AndroidContactService().ImportContacts(device, contactsFile), cancellationToken);
            if (import.Success)
                result.RestoredContacts = preflight.ContactCount;
            progress?.Report(import.Message);
        }

        foreach (var apk in Directory.Exists(appsFolder) ? Directory.EnumerateFiles(appsFolder, "*.apk") : [])
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report("Uygulama kuruluyor: " + Path.GetFileNameWithoutExtension(apk));
            var output = await Task.Run(() => _adb.Run($"-s {target} install -r \"{apk}\""), cancellationToken);
            if (output.Contains("Success", StringComparison.OrdinalIgnoreCase))
                result.InstalledApps++;
            else
                result.FailedApps++;
        }

        result.Message = $"Android aktarimi tamamlandi: {FormatBytes(result.PushedBytes)} yazildi, rehber {result.RestoredContacts}, uygulama {result.InstalledApps} kuruldu" +
                         (result.FailedApps > 0 ? $", {result.FailedApps} kurulamadi." : ".");
        return result;
    }

    /// <summary>Writes the technician's answers beside the transferred copy and returns the report's path.</summary>
    public async Task<string> SaveVerificationReportAsync(string backupFolder, bool contactsVisible, bool mediaVisible, bool filesCopied, CancellationToken cancellationToken)
    {
        static string Answer(bool value) => value ? "Evet" : "Hayir";
        var path = Path.Combine(backupFolder, $"dogrulama-raporu-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllLinesAsync(path,
        [
            "SelriZa telefon aktarimi dogrulama raporu",
            $"Tarih: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Kopya klasoru: {backupFolder}",
            $"Rehber hedefte gorunuyor: {Answer(contactsVisible)}",
            $"Fotograf ve videolar hedefte gorunuyor: {Answer(mediaVisible)}",
            $"WhatsApp medyasi / dosyalar kopyalandi: {Answer(filesCopied)}",
            $"Sonuc: {(contactsVisible && mediaVisible ? "Dogrulandi" : "Eksik kontrol var")}"
        ], cancellationToken);
        return path;
    }
}
