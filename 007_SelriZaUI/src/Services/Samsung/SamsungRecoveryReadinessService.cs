/*
 * Turns an engine or flow error code into a recovery guide. The guide holds a severity, a user
 * message, a technician action and flags for retry, reconnect, rebooting to Download Mode, cable,
 * driver and firmware-plan recreation. The code is normalized first, then matched in a switch that
 * calls Create with positional flags. Unknown codes fall to a generic Info entry with every flag
 * false. AddStandardActions then turns the technician text and the flags into an ordered action
 * list.
 */
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public sealed class SamsungRecoveryReadinessService : ISamsungRecoveryReadinessService
{
    /// <summary>
    /// A null or blank code becomes "UNKNOWN_ERROR" and reaches the default branch. "
    /// pit_dump_timeout " becomes "PIT_DUMP_TIMEOUT" and matches the Critical timeout entry.
    /// </summary>
    public SamsungRecoveryReadinessResult Build(string? errorCode)
    {
        var normalized = Normalize(errorCode);
        // Flags are positional, in the order canRetry, reconnect, rebootDownload, checkCable,
        // checkDriver, recreatePlan, writeSafe. writeSafe is false in every branch. The two
        // Heimdall/driver-binding branches set canRetry false and pass their own notes, which
        // replace the default notes.
        var result = normalized switch
        {
            "DEVICE_NOT_FOUND" or "COM_PORT_NOT_FOUND" => Create(normalized, "Warning", "Cihaz bulunamadi. Download Mode ve USB kabloyu kontrol edin.", "Cihazi Download Mode'a alin, USB kabloyu kontrol edin, farkli port deneyin.", true, true, true, true, false, false, false),
            "DEVICE_DISCONNECTED" or "USB_DISCONNECTED" => Create(normalized, "Critical", "Cihaz baglantisi kayboldu.", "Kablo baglantisi kesilmis olabilir; cihazi kapatmadan kabloyu ve USB portu kontrol edin.", true, true, true, true, false, false, false),
            "MULTIPLE_DEVICES_FOUND" => Create(normalized, "Warning", "Birden fazla Samsung Download Mode cihazi algilandi.", "Sadece tek Samsung Download Mode cihaz birakin.", true, false, false, false, false, false, false),
            "DRIVER_NOT_READY" => Create(normalized, "Warning", "Driver hazir degil.", "Samsung USB Driver durumunu kontrol edin.", true, true, false, true, true, false, false),
            "DRIVER_BINDING_REQUIRED" => Create(normalized, "Critical", "Heimdall USB arayuzune erisemedi.", "Odin calisiyor olsa bile Heimdall icin Download Mode arayuzunun WinUSB veya libusbK ile baglanmasi gerekir. Zadig/Device Manager ile sadece Samsung Download Mode interface'ine WinUSB/libusbK binding yapin, sonra cihazi Download Mode'a yeniden alin ve tekrar deneyin.", false, true, true, true, true, false, false, notes: "NoConfirmedPartitionWrite=true; libusb error -12 access denied/driver binding; Odin driver Heimdall icin yeterli degil."),
            "HANDSHAKE_FAILED" or "SESSION_NOT_READY" or "DEVICE_REJECTED" => Create(normalized, "Critical", "Download Mode handshake basarisiz.", "Cihazi Download Mode'dan cikarip tekrar alin, kablo veya port degistirin.", true, true, true, true, true, false, false),
            "HEIMDALL_PROTOCOL_HANDSHAKE_FAILED" => Create(normalized, "Critical", "Heimdall cihazla baglanti kurdu ancak Samsung Download Mode protokol handshake basarisiz oldu. Driver binding veya Heimdall surum uyumsuzlugu olabilir.", "Cihazi yeniden Download Mode'a alin. USB kabloyu cikar-tak. Odin/SmartSwitch/Kies kapali olsun. libusbK ile hata devam ederse WinUSB driver binding test edin. Hala devam ederse patched/yeni Heimdall CLI gerekli olabilir.", false, true, true, true, true, false, false, notes: "NoConfirmedPartitionWrite=true; DriverSuggestion=Try WinUSB or patched Heimdall; AutoRetry=false."),
            "PROTOCOL_TIMEOUT" or "PIT_DUMP_TIMEOUT" => Create(normalized, "Critical", "Protokol yaniti zaman asimina ugradi.", "USB baglantisini ve cihaz ekranini kontrol edin.", true, true, true, true, false, false, false),
            "PROCESS_TIMEOUT" => Create(normalized, "Warning", "Engine islem suresi asildi.", "Engine yanit vermedi; islem logunu kaydedin ve tekrar deneyin.", true, false, false, false, false, false, false),
            "USER_ABORT" => Create(normalized, "Info", "Islem kullanici tarafindan iptal edildi.", "Kullanici iptali kaydedildi. Gerekirse hazirlik kontrollerini tekrar calistirin.", true, false, false, false, false, false, false),
            "WRITE_DISABLED" or "TRANSFER_NOT_ALLOWED" => WriteDisabled(normalized),
            "FLASH_DISABLED_IN_PREVIEW" => WriteDisabled(normalized),
            "HOME_CSC_MISSING" or "BL_MISSING" or "AP_MISSING" or "CP_MISSING" or "CSC_MISSING" or "ARCHIVE_READ_FAILED" or "FILE_NOT_READY" => Create(normalized, "Warning", "Firmware dosyasi eksik.", "Firmware klasorunu tekrar secin, dosya butunlugunu kontrol edin.", true, false, false, false, false, true, false),
            "NORMAL_CSC_BLOCKED" => Create(normalized, "Warning", "Normal CSC bu fazda kapali.", "Bu fazda sadece HOME_CSC desteklenir. HOME_CSC dosyasini secin.", true, false, false, false, false, true, false),
            "UNSUPPORTED_RISKY_OPTION" or "UNSUPPORTED_SCOPE" => Create(normalized, "Critical", "Bu secenek guvenlik nedeniyle kapali.", "PIT / NAND / Re-Partition / USERDATA kapali olmali.", true, false, false, false, false, true, false),
            _ => Create(normalized, "Info", "Hata kodu icin ozel rehber bulunamadi.", "Operation log kaydedin, son basarili stage ve engine mesajini kontrol edin.", false, false, false, false, false, false, false)
        };

        // Runs after the switch so every code, including the default, gets at least the technician
        // action item.
        AddStandardActions(result);
        return result;
    }

    /// <summary>
    /// Both codes get the same Info result with every flag false; only the technician text differs,
    /// chosen by an exact match on "FLASH_DISABLED_IN_PREVIEW".
    /// </summary>
    private static SamsungRecoveryReadinessResult WriteDisabled(string code)
    {
        return Create(code, "Info", "Gercek write fazi kapalidir; cihaza veri yazilmadi.", code == "FLASH_DISABLED_IN_PREVIEW" ? "Engine write modu kapalidir; cihaz yazilmadi." : "Gercek write fazi kapali; bu yayin guvenli test modundadir.", false, false, false, false, false, false, false);
    }

    /// <summary>
    /// When notes is null, the default note stating that no data was written and engine write is
    /// off is used for any code.
    /// </summary>
    private static SamsungRecoveryReadinessResult Create(string code, string severity, string userMessage, string technicianAction, bool canRetry, bool reconnect, bool rebootDownload, bool checkCable, bool checkDriver, bool recreatePlan, bool writeSafe, string? notes = null)
    {
        return new SamsungRecoveryReadinessResult
        {
            ErrorCode = code,
            Severity = severity,
            UserMessage = userMessage,
            TechnicianAction = technicianAction,
            CanRetry = canRetry,
            ShouldReconnectDevice = reconnect,
            ShouldRebootDownloadMode = rebootDownload,
            ShouldCheckCable = checkCable,
            ShouldCheckDriver = checkDriver,
            ShouldRecreateFirmwarePlan = recreatePlan,
            IsWriteSafeToRetry = writeSafe,
            Notes = notes ?? "NoDataWritten=true; EngineWriteEnabled=false."
        };
    }

    /// <summary>
    /// The technician action is always added first and marked required. It is followed by cable and
    /// driver items (required), Download Mode (optional) and firmware plan (required).
    /// ShouldReconnectDevice and CanRetry add no item. For example, DRIVER_NOT_READY has cable and
    /// driver set but not reboot or plan, giving Servis aksiyonu, USB/Kablo, Driver.
    /// </summary>
    private static void AddStandardActions(SamsungRecoveryReadinessResult result)
    {
        result.Actions.Add(new SamsungRecoveryActionItem { Title = "Servis aksiyonu", Description = result.TechnicianAction, IsRequired = true });
        if (result.ShouldCheckCable) result.Actions.Add(new SamsungRecoveryActionItem { Title = "USB/Kablo", Description = "Saglam kablo ve farkli USB port deneyin.", IsRequired = true });
        if (result.ShouldCheckDriver) result.Actions.Add(new SamsungRecoveryActionItem { Title = "Driver", Description = "Samsung USB Driver durumunu kontrol edin.", IsRequired = true });
        if (result.ShouldRebootDownloadMode) result.Actions.Add(new SamsungRecoveryActionItem { Title = "Download Mode", Description = "Cihazi yeniden Download Mode'a alin.", IsRequired = false });
        if (result.ShouldRecreateFirmwarePlan) result.Actions.Add(new SamsungRecoveryActionItem { Title = "Firmware plan", Description = "Firmware dosyalarini yeniden secip Flash Plani olusturun.", IsRequired = true });
    }

    /// <summary>
    /// Trimming and invariant uppercasing make switch matching case-insensitive and ignore
    /// surrounding spaces.
    /// </summary>
    private static string Normalize(string? errorCode) => string.IsNullOrWhiteSpace(errorCode) ? "UNKNOWN_ERROR" : errorCode.Trim().ToUpperInvariant();
}
