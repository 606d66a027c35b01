/*
 * Holds a fixed in-memory catalog of diagnostic notes keyed by rule ids, and returns the notes
 * that match a report's test findings. Each note carries symptoms, possible causes, technician
 * checks, customer wording, retest advice, risks and phrases to avoid. The constructor builds the
 * catalog once, and GetMatches and GetCatalog share it. Matching gathers the non-blank rule ids of
 * the findings into a case-insensitive set and keeps each catalog item whose MatchRuleIds hit that
 * set. It then removes duplicates by KnowledgeId, keeping the first in catalog order.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

/// <summary>
/// Raporda kural kimlikleriyle eşleşen arıza bilgi kayıtlarını yükler.
/// </summary>
public sealed class HardwareFaultKnowledgeService
{
    /// <summary>
    /// The reference is readonly, but GetCatalog hands out this same object. Any change a caller
    /// makes through it is seen by later GetMatches calls on this instance.
    /// </summary>
    private readonly HardwareFaultKnowledgeCatalog _catalog;

    public HardwareFaultKnowledgeService()
    {
        // Each service instance builds its own catalog; nothing is shared between instances.
        _catalog = BuildDefaultCatalog();
    }

    public IReadOnlyList<HardwareFaultKnowledgeItem> GetMatches(IEnumerable<HardwareTestFinding> findings)
    {
        // Null or blank rule ids are dropped, and duplicates collapse. Because the comparer
        // ignores case, "mic_2_fail" later matches "MIC_2_FAIL". Empty findings give an empty set
        // and so an empty result.
        var ruleIds = findings
            .Select(x => x.RuleId)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ruleIds.Contains uses the set's case-insensitive comparer. An item is kept once even if
        // several of its ids match: findings with CPU_RAM_PASS and STORAGE_PASS both hit the
        // CPU_RAM_PASS entry, which is returned a single time. Grouping also merges distinct
        // entries that share a KnowledgeId, ignoring case. GroupBy yields groups in order of first
        // appearance, so results keep catalog order.
        return _catalog.Items
            .Where(item => item.MatchRuleIds.Any(ruleIds.Contains))
            .GroupBy(item => item.KnowledgeId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Returns the live catalog rather than a copy. Callers that only read it should not modify its
    /// Items or the lists inside each item.
    /// </summary>
    public HardwareFaultKnowledgeCatalog GetCatalog()
    {
        return _catalog;
    }

    /// <summary>
    /// The nested collection initializers contain no new, so they call Add on the collections the
    /// model objects already hold. This relies on HardwareFaultKnowledgeCatalog and
    /// HardwareFaultKnowledgeItem creating those lists themselves; if one were null, building the
    /// catalog would throw on construction.
    /// </summary>
    private static HardwareFaultKnowledgeCatalog BuildDefaultCatalog()
    {
        // The catalog has eight entries, with Turkish text meant for reports. Five cover failed,
        // limited or skipped tests and list phrases to avoid. Three cover passing results and
        // leave DoNotSay empty. BLUETOOTH_RESTRICTED and WIFI_PASS share the WifiBluetooth
        // category.
        return new HardwareFaultKnowledgeCatalog
        {
            Items =
            {
                new HardwareFaultKnowledgeItem
                {
                    // Each entry's KnowledgeId equals its own rule id, except CPU_RAM_PASS, which
                    // also matches STORAGE_PASS. Entry order matters, because GetMatches keeps the
                    // earlier of any entries sharing a KnowledgeId and returns matches in this
                    // order.
                    KnowledgeId = "MIC_2_FAIL",
                    Category = HardwareTestCategory.AudioMicrophone,
                    MatchRuleIds = { "MIC_2_FAIL" },
                    Symptoms = { "İkinci mikrofon testinde düşük veya başarısız ses algılama." },
                    PossibleCauses =
                    {
                        "Mikrofon deliği veya mesh tıkanıklığı",
                        "Üst ya da ikincil mikrofon kanalında arıza şüphesi",
                        "Flex bağlantı problemi",
                        "Sıvı veya oksit etkisi",
                        "Kasa ya da mikrofon kanalında fiziksel engel"
                    },
                    TechnicianChecks =
                    {
                        "Ses kaydı ile alt ve üst mikrofon ayrı doğrulansın.",
                        "Mesh ve mikrofon deliği kontrol edilsin.",
                        "Flex soket ve ilgili mikrofon hattı incelensin.",
                        "Gerekirse farklı test uygulamasıyla çapraz test yapılsın."
                    },
                    CustomerFriendlyExplanation = "Cihazın ikinci mikrofon kanalında ses alma performansı beklenen seviyede görünmüyor.",
                    RetestAdvice =
                    {
                        "Sessiz ortamda ve farklı kayıt uygulamasıyla tekrar test alınmalı."
                    },
                    RiskNotes =
                    {
                        "Sesli görüşme, video kayıt ve gürültü engelleme performansını etkileyebilir."
                    },
                    DoNotSay =
                    {
                        "Kesin anakart arızası",
                        "Kesin mikrofon değişecek"
                    }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "RF_SIM_ABSENT",
                    Category = HardwareTestCategory.CellularRf,
                    MatchRuleIds = { "RF_SIM_ABSENT" },
                    Symptoms = { "RF testi SIM kart olmadan alınmış." },
                    PossibleCauses =
                    {
                        "SIM takılı değil",
                        "SIM yetkisi veya test ortamı eksik",
                        "Android RF bilgi erişim kısıtı"
                    },
                    TechnicianChecks =
                    {
                        "Aktif SIM ile tekrar test alınmalı.",
                        "Operatör kayıt ve arama testi yapılmalı.",
                        "Baseband ve IMEI bilgisi ayrıca kontrol edilmeli."
                    },
                    CustomerFriendlyExplanation = "Şebeke testi SIM kart olmadan yapıldığı için kesin sonuç verilemedi.",
                    RetestAdvice = { "Aktif SIM ve kapsama alanı uygun ortamda tekrar test önerilir." },
                    RiskNotes = { "SIM yokken RF için kesin arıza kararı verilmemeli." },
                    DoNotSay = { "Şebeke entegresi arızalı", "Kesin RF arızası" }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "BIOMETRIC_PERMISSION_FAIL",
                    Category = HardwareTestCategory.Biometrics,
                    MatchRuleIds = { "BIOMETRIC_PERMISSION_FAIL" },
                    Symptoms = { "Biyometri testi uygulama izni veya Android API kısıtı nedeniyle sınırlı tamamlanmış." },
                    PossibleCauses =
                    {
                        "Uygulama izin kısıtı",
                        "Android biometric API erişim sınırı"
                    },
                    TechnicianChecks =
                    {
                        "Sistem ayarlarından parmak izi kaydı ve unlock testi yapılmalı.",
                        "Donanım PASS bilgisiyle birlikte değerlendirilmeli."
                    },
                    CustomerFriendlyExplanation = "Parmak izi donanımı algılandı fakat uygulama izni nedeniyle tam test yapılamadı.",
                    RetestAdvice = { "Sistem ayarlarından biyometri işlevi doğrulanmalı." },
                    RiskNotes = { "Bu bulgu tek başına donanım arızası olarak yazılmamalı." },
                    DoNotSay = { "Parmak izi bozuk" }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "GPS_SKIPPED_NO_FIX",
                    Category = HardwareTestCategory.GpsGnss,
                    MatchRuleIds = { "GPS_SKIPPED_NO_FIX" },
                    Symptoms = { "GPS/GNSS testi uydu fix alamadığı için tamamlanmamış." },
                    PossibleCauses =
                    {
                        "Kapalı ortam",
                        "Uydu sinyali zayıf",
                        "Konum izni veya GNSS erişim şartları"
                    },
                    TechnicianChecks =
                    {
                        "Açık alanda tekrar test alınmalı.",
                        "Harita uygulamasıyla fix kontrolü yapılmalı."
                    },
                    CustomerFriendlyExplanation = "GPS testi ortam şartları nedeniyle tamamlanamadı.",
                    RetestAdvice = { "Açık alanda ve konum izinleri açıkken tekrar test önerilir." },
                    RiskNotes = { "Kapalı ortam sonucu donanım arızası gibi yorumlanmamalı." },
                    DoNotSay = { "GPS kesin arızalı" }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "BLUETOOTH_RESTRICTED",
                    Category = HardwareTestCategory.WifiBluetooth,
                    MatchRuleIds = { "BLUETOOTH_RESTRICTED" },
                    Symptoms = { "Bluetooth discovery testi Android kısıtı veya zaman aşımı nedeniyle sınırlı kalmış." },
                    PossibleCauses =
                    {
                        "Android discovery kısıtı",
                        "Timeout",
                        "Yakında taranabilir cihaz olmaması"
                    },
                    TechnicianChecks =
                    {
                        "Bluetooth aç/kapat testi yapılmalı.",
                        "Eşleşme testi yapılmalı.",
                        "LE cihaz tarama testi denenmeli."
                    },
                    CustomerFriendlyExplanation = "Bluetooth testi sistem kısıtı nedeniyle sınırlı tamamlandı.",
                    RetestAdvice = { "Taranabilir bir cihazla eşleşme testi önerilir." },
                    RiskNotes = { "Bu sonuç tek başına Bluetooth donanım arızası değildir." },
                    DoNotSay = { "Bluetooth entegresi arızalı" }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "CPU_RAM_PASS",
                    Category = HardwareTestCategory.CpuRamStorage,
                    MatchRuleIds = { "CPU_RAM_PASS", "STORAGE_PASS" },
                    Symptoms = { "Temel performans bileşenleri testten geçmiş." },
                    PossibleCauses = { "Arıza bulgusu yok; pozitif sağlık göstergesi." },
                    TechnicianChecks = { "Performans şikayeti varsa kullanıcı senaryosunda ayrıca doğrulanmalı." },
                    CustomerFriendlyExplanation = "İşlemci, bellek veya depolama tarafında temel testler başarılı görünüyor.",
                    RetestAdvice = { "Ek performans şikayeti varsa uzun süreli test önerilir." },
                    RiskNotes = { "Pozitif bileşen bulgusu teslim riskini düşürür." }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "WIFI_PASS",
                    Category = HardwareTestCategory.WifiBluetooth,
                    MatchRuleIds = { "WIFI_PASS" },
                    Symptoms = { "Wi-Fi testi başarılı tamamlanmış." },
                    PossibleCauses = { "Arıza bulgusu yok; pozitif bağlantı göstergesi." },
                    TechnicianChecks = { "Müşteri şikayeti varsa farklı ağda çapraz test yapılabilir." },
                    CustomerFriendlyExplanation = "Wi-Fi testi başarılı tamamlandı.",
                    RetestAdvice = { "Zayıf kapsama şikayeti varsa farklı modem ve mesafede tekrar kontrol edilebilir." },
                    RiskNotes = { "Pozitif bağlantı bulgusudur." }
                },
                new HardwareFaultKnowledgeItem
                {
                    KnowledgeId = "SENSOR_INVENTORY_PASS",
                    Category = HardwareTestCategory.Sensors,
                    MatchRuleIds = { "SENSOR_INVENTORY_PASS" },
                    Symptoms = { "Sensör envanteri özetlenerek değerlendirilmiş." },
                    PossibleCauses = { "Uzun sensör listesi raporda özet tutulmuştur." },
                    TechnicianChecks = { "Belirli sensör şikayeti varsa ilgili sensör ayrıca test edilmeli." },
                    CustomerFriendlyExplanation = "Sensör listesi kontrol edildi ve raporda özet olarak değerlendirildi.",
                    RetestAdvice = { "Belirli sensör şikayeti varsa hedefli tekrar test önerilir." },
                    RiskNotes = { "Envanter sonucu tek başına arıza teşhisi değildir." }
                }
            }
        };
    }
}
