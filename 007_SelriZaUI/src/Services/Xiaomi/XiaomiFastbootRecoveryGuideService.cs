/*
 * Turns a fastboot failure code into one user-facing guidance sentence in Turkish. It keeps no
 * state and reads no device or log data, so the text depends only on the code passed in.
 */
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootRecoveryGuideService
{
    /// <summary>
    /// Each listed code maps to fixed text. Any value not listed gets generic advice to judge the
    /// outcome from the last command, exit code and stderr in the log.
    /// </summary>
    public string BuildGuide(XiaomiFastbootFailureCode code)
    {
        // The discard arm means a non-null string comes back for every input, so callers need no
        // fallback. The bootloader-lock texts tell the user that the tool will neither unlock nor
        // lock the device.
        return code switch
        {
            XiaomiFastbootFailureCode.XIAOMI_FASTBOOT_DEVICE_NOT_FOUND => "Cihazi fastboot moduna alin, USB kablosunu/driver'i kontrol edin ve tek cihaz baglayin.",
            XiaomiFastbootFailureCode.XIAOMI_MULTIPLE_DEVICES_FOUND => "Birden fazla fastboot cihaz algilandi. Islemi tek cihazla tekrar baslatin.",
            XiaomiFastbootFailureCode.XIAOMI_BOOTLOADER_LOCKED => "Bootloader kilitli gorunuyor. SelriZa bootloader unlock yapmaz; resmi unlock sureci tamamlanmadan flash baslatilmaz.",
            XiaomiFastbootFailureCode.XIAOMI_PRODUCT_MISMATCH => "ROM product/codename cihazla eslesmiyor. Dogru fastboot ROM klasorunu secin.",
            XiaomiFastbootFailureCode.XIAOMI_ANTI_ROLLBACK_BLOCKED => "Anti-rollback riski goruldu. Daha yeni/uygun ROM kullanin.",
            XiaomiFastbootFailureCode.XIAOMI_LOCK_COMMAND_BLOCKED => "Script bootloader kilitleme komutu iceriyor. SelriZa cihaz kilidini kapatmaz.",
            XiaomiFastbootFailureCode.XIAOMI_FASTBOOTD_RECONNECT_TIMEOUT => "fastbootd gecisinden sonra cihaz geri gorunmedi. USB baglantisini ve cihaz ekranini kontrol edin.",
            XiaomiFastbootFailureCode.XIAOMI_FASTBOOTD_DEVICE_MISMATCH => "fastbootd gecisinden sonra gorunen cihaz ilk cihazla eslesmedi. Islemi durdurun, tek cihaz bagli oldugunu ve dogru ROM kullandiginizi kontrol edin.",
            XiaomiFastbootFailureCode.FAILED_CRITICAL_PARTITION => "Kritik partition komutu basarisiz oldu. Kabloyu cikarmadan cihaz durumunu kontrol edin ve ayni ROM/cihaz eslesmesini yeniden dogrulayin.",
            XiaomiFastbootFailureCode.XIAOMI_COMMAND_TIMEOUT => "Fastboot komutu zaman asimina ugradi. USB portu/kabloyu kontrol edin; cihaz cevap veriyorsa islemi yeniden planlayin.",
            XiaomiFastbootFailureCode.XIAOMI_LOCKED_FASTBOOT_WRITE_DENIED => "Cihaz normal locked fastboot modunda olabilir veya factory fastboot yazma izni aktif degil. Bu durumda sonraki partitionlara gecilmedi.",
            XiaomiFastbootFailureCode.USER_ABORT => "Islem kullanici tarafindan iptal edildi. Yeni komut baslatilmadi.",
            _ => "Log dosyasindaki son komut, exit code ve stderr bilgisine gore islemi degerlendirin."
        };
    }
}
