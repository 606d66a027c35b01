using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

/// <summary>
/// EVVARA Backup Helper tarafından cihazda oluşturulan donanım test log dosyalarının
/// olası konumlarını çözümler. Karar verme işlemi cihazda yapılmaz; yalnızca PC tarafında
/// okunacak adaylar üretilir.
/// </summary>
public sealed class HardwareTestDeviceLogPathResolver
{
    private const string HelperPackageName = "com.evvara.backup";
    private const string LogPrefix = "hardware_test_log_";
    private const string StatusPrefix = "hardware_test_status_";
    private const string SummaryPrefix = "hardware_test_summary_";
    private const string FileSuffix = ".txt";

    /// <summary>
    /// Aktif oturum kimliği için okunabilir log/status/summary yollarını üretir.
    /// </summary>
    public IReadOnlyList<HardwareTestDeviceLogCandidate> ResolveCandidates(string sessionId)
    {
        // Priority is the 1-based position in the folder list, so the first folder gets 1. TrimEnd
        // prevents a double slash before the file name.
        return ResolveCandidateFolders()
            .Select((folder, index) => CreateCandidate(index + 1, folder.TrimEnd('/'), sessionId))
            .ToList();
    }

    /// <summary>
    /// Varsayılan sıralı aday dizinleri döner.
    /// </summary>
    public IReadOnlyList<string> ResolveCandidateFolders()
    {
        // The order here sets the priority. The first entry is the same folder as
        // AndroidHelperSessionService.HelperRemoteFolder.
        return new[]
        {
            "/sdcard/Android/data/com.evvara.backup/files/SelriZa",
            "/sdcard/Download/SelriZa/hardware-test",
            "/sdcard/Documents/SelriZa/hardware-test",
            "/sdcard/SelriZa/hardware-test",
            "/sdcard/Android/data/com.evvara.backup/files/hardware-test"
        };
    }

    /// <summary>
    /// sessionId is inserted unchanged. For session "abc" the log path ends in
    /// "/hardware_test_log_abc.txt", and the status and summary paths follow the same pattern.
    /// </summary>
    private static HardwareTestDeviceLogCandidate CreateCandidate(int priority, string folder, string sessionId)
    {
        return new HardwareTestDeviceLogCandidate
        {
            Priority = priority,
            Folder = folder,
            LogPath = $"{folder}/{LogPrefix}{sessionId}{FileSuffix}",
            StatusPath = $"{folder}/{StatusPrefix}{sessionId}{FileSuffix}",
            SummaryPath = $"{folder}/{SummaryPrefix}{sessionId}{FileSuffix}"
        };
    }
}
