/*
 * Turns a technician's selections and free-text evidence into Turkish diagnostic text, and can
 * also pre-fill the form from that evidence. The static Add* methods append entries to four lists
 * owned by the caller: suspected areas, checks to measure, software/hardware separation notes and
 * warnings. Each method only appends and never removes or de-duplicates, so overlapping rules can
 * add several similar lines. Matching is case-insensitive substring search; some rules test
 * NormalizeEvidence output against plain-ASCII phrases. The instance Apply* methods work the other
 * way: they read evidence text, select matching combo items or fill the model box, and return a
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SelriZa.Backup;
using SelriZa.Compatibility;
using SelriZa.PanicArchive;

namespace SelriZa.UI.Views
{
    public partial class AndroidFaultAnalysisWindow
    {
        /// <summary>
        /// Adds the generic rules that depend only on the current reading and the PC connection
        /// text. Each `if` is independent, so one current string can trigger several bands.
        /// </summary>
        private static void AddBaseRules(
            List<string> areas,
            List<string> checks,
            List<string> separation,
            List<string> warnings,
            string chipset,
            string symptom,
            string measurement,
            string current,
            string pcMode,
            string heat)
        {
            // A zero-current reading adds a separation note that points to the hardware power-on
            // path before any software step.
            if (current.Contains("0.00A", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Power path / batarya hattı / PMIC enable hattı");
                checks.Add("Batarya konnektörü, VBat hattı, power key hattı ve ana kısa devre kontrol edilmeli.");
                separation.Add("0.00A durumunda yazılım ihtimali düşüktür; önce donanım power-on sekansı doğrulanmalı.");
            }

            // This band adds a warning as well as an area, so a reading near 0.01A never produces
            // a CPU-only conclusion.
            if (current.Contains("0.01A", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Erken power-on sekansı, PMIC veya CPU çevresi");
                checks.Add("PMIC çıkışları, power key, reset hattı, CPU çevresi ve ana saat hatları kontrol edilmeli.");
                warnings.Add("0.01A tek başına CPU arızası demek değildir; PMIC/power key/enable hattı da aynı davranışı verebilir.");
            }

            // One branch covers both values, so a current string that contains both "0.03A" and
            // "0.06A" still adds a single entry.
            if (current.Contains("0.03A", StringComparison.OrdinalIgnoreCase) || current.Contains("0.06A", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Boot zinciri erken aşama, storage init veya CPU-storage haberleşmesi");
                checks.Add("UFS/eMMC beslemeleri, clock/data hatları, reset hattı ve boot moda geçiş kontrol edilmeli.");
                separation.Add("PC bağlantısı EDL/BROM/Fastboot veriyorsa storage veya firmware tarafı donanımla birlikte değerlendirilir.");
            }

            if (current.Contains("0.10A", StringComparison.OrdinalIgnoreCase) || current.Contains("0.20A", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Bootloader / storage / firmware aşamasında takılma");
                checks.Add("Firmware uyumluluğu, boot partition, UFS/eMMC sağlık durumu ve PMIC voltajları kontrol edilmeli.");
            }

            // StartsWith, not Contains, so only selections that begin with "1A" match; for example
            // "1A ve üstü" matches and "Ölçüm 1A" does not.
            if (current.StartsWith("1A", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Kısa devre, yüksek yük, UFS/eMMC veya işlemci tarafı yüklenme");
                checks.Add("Termal kamera/alkol yöntemiyle ısınan bölge bulunmalı, ana besleme ve alt hat kısa devreleri ölçülmeli.");
                warnings.Add("1A üstü çekip düşme batarya/şarj hattı, kısa devre veya boot denemesi olabilir; tek başına storage kararı verilmemeli.");
            }

            // The waveform test runs on the normalized string and compares it with the ASCII
            // spelling "dalgali", not with the raw selection text.
            var normalizedCurrent = NormalizeEvidence(current);
            if (normalizedCurrent.Contains("dalgali", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Boot denemesi yapıp hata alan cihaz, batarya/PMIC/firmware/storage ayrımı gerekli");
                checks.Add("Akım dalga formu, logo davranışı, PC modu ve ısınma bölgesi birlikte takip edilmeli.");
            }

            // The "no PC detection" case is also matched on normalized text, so the raw accented
            // label does not have to equal "hic gormuyor".
            var normalizedPc = NormalizeEvidence(pcMode);
            if (normalizedPc.Contains("hic gormuyor", StringComparison.OrdinalIgnoreCase))
            {
                checks.Add("USB soket, data hatları, USB switch/ESD koruma, PMIC ve power-on sekansı kontrol edilmeli.");
                separation.Add("PC hiç görmüyorsa yazılım yükleme öncesi USB data hattı ve power-on donanımı doğrulanmalı.");
            }
        }

        /// <summary>
        /// Adds chipset-specific rules on top of the base rules. The vendor blocks are separate
        /// `if`s, so a chipset string that names two vendors gets both sets.
        /// </summary>
        private static void AddChipsetRules(
            List<string> areas,
            List<string> checks,
            List<string> separation,
            List<string> warnings,
            string chipset,
            string symptom,
            string current,
            string pcMode,
            string heat)
        {
            if (chipset.Contains("Qualcomm", StringComparison.OrdinalIgnoreCase))
            {
                // The 9008 check is nested under Qualcomm, so a 9008 PC mode on a non-Qualcomm
                // chipset adds nothing here.
                if (pcMode.Contains("9008", StringComparison.OrdinalIgnoreCase))
                {
                    areas.Add("Qualcomm EDL: bootloader, UFS/eMMC veya firmware boot zinciri");
                    checks.Add("EDL stabil mi, sahara/firehose bağlantısı, UFS/eMMC init ve firmware uyumu kontrol edilmeli.");
                    separation.Add("EDL görünüyorsa CPU tamamen ölü kabul edilmez; storage/bootloader/firmware ayrımı yapılmalı.");
                }

                // This repeats the 0.03A/0.06A band from AddBaseRules. When both methods run, the
                // generic storage entry and this Qualcomm-specific rail check both appear.
                if (current.Contains("0.03A", StringComparison.OrdinalIgnoreCase) || current.Contains("0.06A", StringComparison.OrdinalIgnoreCase))
                {
                    areas.Add("Qualcomm tarafında UFS/eMMC init veya CPU-storage hattı olası aday");
                    checks.Add("UFS VCC/VCCQ/VCCQ2, CLK, reset ve data hatları ölçülmeli.");
                }
            }

            if (chipset.Contains("MTK", StringComparison.OrdinalIgnoreCase))
            {
                if (pcMode.Contains("BROM", StringComparison.OrdinalIgnoreCase) || pcMode.Contains("Preloader", StringComparison.OrdinalIgnoreCase))
                {
                    areas.Add("MTK BROM/Preloader: storage, preloader veya DA bağlantı aşaması");
                    checks.Add("BROM/Preloader bağlantısı, DA tepkisi, eMMC/UFS init ve preloader uyumu kontrol edilmeli.");
                    separation.Add("MTK BROM görüyorsa CPU tamamen ölü sayılmaz; storage/preloader/boot config tarafı önceliklidir.");
                }

                // Both conditions must hold: no PC detection in the normalized mode text and a
                // 0.01A reading. Either one alone does not add the MTK power-on entry.
                if (NormalizeEvidence(pcMode).Contains("hic gormuyor", StringComparison.OrdinalIgnoreCase) && current.Contains("0.01A", StringComparison.OrdinalIgnoreCase))
                {
                    areas.Add("MTK power-on başlamıyor: PMIC, power key veya CPU çevresi");
                    checks.Add("PMIC enable, power key hattı, VCore/VProc ve reset hattı ölçülmeli.");
                }
            }

            // Exynos and Unisoc entries are added whenever the vendor matches, with no condition
            // on current or PC mode.
            if (chipset.Contains("Exynos", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Exynos cihazlarda download mode, UFS/eMMC ve PMIC boot voltajları birlikte değerlendirilir.");
                checks.Add("Download mode erişimi, PIT/firmware uyumu ve storage beslemeleri kontrol edilmeli.");
            }

            if (chipset.Contains("Unisoc", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Unisoc cihazlarda bootrom/diag tepkisi ve eMMC/UFS init kontrolü önceliklidir.");
                checks.Add("SPD/Unisoc driver ile PC tepkisi, bootrom bağlantısı ve storage beslemeleri kontrol edilmeli.");
            }
        }

        /// <summary>
        /// Adds symptom rules for boot, charging and display faults.
        /// </summary>
        private static void AddSymptomRules(
            List<string> areas,
            List<string> checks,
            List<string> separation,
            List<string> warnings,
            string symptom,
            string current,
            string pcMode,
            string heat)
        {
            // The logo/bootloop test uses the raw symptom. The charging and display tests below
            // use NormalizeEvidence output and ASCII phrases.
            if (symptom.Contains("logo", StringComparison.OrdinalIgnoreCase) || symptom.Contains("Bootloop", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Bootloop/logo kapanma: batarya, firmware, storage, PMIC veya CPU solder ihtimali");
                checks.Add("Batarya sağlığı, firmware/boot uyumu, UFS/eMMC sağlık durumu ve ısınan bölge kontrol edilmeli.");
                separation.Add("Fastboot/Recovery açılıyorsa önce yazılım ve veri/partition durumu kontrol edilebilir.");
            }

            if (NormalizeEvidence(symptom).Contains("sarj almiyor", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Şarj soketi, şarj entegresi, batarya NTC/ID hattı veya PMIC şarj yolu");
                checks.Add("USB soket, CC/data hatları, şarj entegresi, batarya NTC/ID ve VBus hattı ölçülmeli.");
            }

            if (NormalizeEvidence(symptom).Contains("goruntu yok", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Ekran, backlight/display hattı, görüntü konnektörü veya boot var ama display yok ihtimali");
                checks.Add("ADB/Fastboot sesi/PC bağlantısı varsa display hattı; hiç boot yoksa power/storage tarafı kontrol edilmeli.");
            }
        }

        /// <summary>
        /// Adds rules based on where heat was observed. deviceRunning defaults to false and only
        /// changes the wording of the "no heat" warning.
        /// </summary>
        private static void AddHeatRules(List<string> areas, List<string> checks, List<string> warnings, string heat, bool deviceRunning = false)
        {
            if (heat.Contains("CPU", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("CPU çevresi, kısa devre veya işlemci yüklenme");
                checks.Add("CPU beslemeleri, çevre kondansatörler ve termal davranış kontrol edilmeli.");
            }

            // A heat string that names either UFS or eMMC, or both, adds one storage entry.
            if (heat.Contains("UFS", StringComparison.OrdinalIgnoreCase) || heat.Contains("eMMC", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("UFS/eMMC arızası veya storage besleme hattı");
                checks.Add("Storage beslemeleri, data/clock/reset hatları ve gerekiyorsa socket/reball/okuma testi kontrol edilmeli.");
            }

            if (heat.Contains("PMIC", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("PMIC veya PMIC çıkış hatlarında kısa/yük");
                checks.Add("PMIC çıkış voltajları, ana besleme kısa devresi ve alt hat dirençleri ölçülmeli.");
            }

            // Both heat tests below run on normalized text, so "sarj" and "isinma yok" are ASCII
            // needles.
            if (NormalizeEvidence(heat).Contains("sarj", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Şarj entegresi, VBus hattı, USB soket veya batarya hattı");
                checks.Add("VBus, CC, batarya ID/NTC ve şarj entegresi çevresi kontrol edilmeli.");
            }

            // The warning always says that no heat does not rule out a fault. deviceRunning
            // chooses between a function-focused sentence and a power-on-sequence sentence.
            if (NormalizeEvidence(heat).Contains("isinma yok", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(deviceRunning
                    ? "Isınma olmaması ilgili işlevin arızasını dışlamaz; kontrol sırası seçilen işleve göre izlenmelidir."
                    : "Isınma olmaması arızayı dışlamaz; düşük akımda cihaz power-on sekansına hiç giremiyor olabilir.");
            }
        }


        /// <summary>
        /// Adds rules for camera, audio, touch, RF/connectivity and sensor symptoms. These checks
        /// use the raw symptom text, not NormalizeEvidence. Each block is independent, so a symptom
        /// that names two subsystems fills both.
        /// </summary>
        private static void AddDetailedSymptomRules(List<string> areas, List<string> checks, List<string> separation, string symptom)
        {
            if (symptom.Contains("kamera", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Kamera modulu, kamera soketi/FPC, kamera beslemeleri, MCLK/reset/I2C/CSI ve ISP/CPU haberlesme hatti");
                checks.Add("Kamera denenmisse modul tekrar ana aday yapilmaz; soket, AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari olculmeli.");
                separation.Add("Kamera acilmama sorunu her modelde kameradan gelmez; LDO/switch, ara komponent, data hatti veya ISP/CPU haberlesmesi de adaydir.");
            }

            if (symptom.Contains("Mikrofon", StringComparison.OrdinalIgnoreCase) || symptom.Contains("ses", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Ses/mikrofon yolu: alt board/flex, MIC_BIAS, codec/amp, PDM/I2S/PCM data hatti ve CPU/audio DSP haberlesmesi");
                checks.Add("Mikrofon, ahize veya hoparlor denenmisse bias voltaji, audio data/clock hatti, codec/amp ve flex/soket izi olculmeli.");
                separation.Add("Ses arizasinda tek parca adi yazmak risklidir; hangi mikrofon/ses yolu calismiyor bilgisi ve olcumle hat ayrimi gerekir.");
            }

            if (symptom.Contains("Dokunmatik", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Touch panel, touch IC, TP_RST/INT, I2C/SPI data hatti, ekran/touch FPC ve CPU/touch haberlesmesi");
                checks.Add("Ekran denendiyse touch besleme, modele ait IO beslemesi, reset, interrupt ve data hatlari sirayla olculmeli.");
            }

            // Five keywords share one RF/baseband branch, so SIM, IMEI, Wi-Fi, Bluetooth or
            // network text all give the same three entries.
            if (symptom.Contains("Sebeke", StringComparison.OrdinalIgnoreCase) || symptom.Contains("SIM", StringComparison.OrdinalIgnoreCase) || symptom.Contains("IMEI", StringComparison.OrdinalIgnoreCase) || symptom.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) || symptom.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("RF/baseband zinciri: SIM/anten yolu, RF PMIC, PA/LNA, antenna switch, RFFE bus, modem firmware/NV/EFS ve baseband beslemeleri");
                checks.Add("Once IMEI/baseband var mi ayrilmali; sonra SIM VCC/CLK/RST/DATA, RF besleme ve anten yolu olculmeli.");
                separation.Add("Sebeke veya Wi-Fi/Bluetooth arizasinda yazilim/NV ile RF donanim ayrimi birlikte yapilmali; sadece anten veya entegre denmemeli.");
            }

            if (symptom.Contains("Sensor", StringComparison.OrdinalIgnoreCase) || symptom.Contains("parmak izi", StringComparison.OrdinalIgnoreCase))
            {
                areas.Add("Sensor/fingerprint zinciri: sensor parcasi, flex/soket, VDD/modele ait IO beslemesi, reset/interrupt, I2C/SPI ve sensor hub/AP hatti");
                checks.Add("Sensor parcasi denenmisse ortak modele ait IO gerilimi, I2C/SPI bus kisa/acik, reset ve interrupt hatlari olculmeli.");
            }
        }

        /// <summary>
        /// Adds warnings about how reliable the current reading is, based on the measurement
        /// method.
        /// </summary>
        private static void AddMeasurementWarnings(List<string> warnings, string measurement, bool deviceRunning = false)
        {
            if (measurement.Contains("USB", StringComparison.OrdinalIgnoreCase))
            {
                // With deviceRunning true the USB warning says a normal reading does not prove a
                // function line is healthy. Otherwise it recommends a DC supply for boot analysis.
                warnings.Add(deviceRunning
                    ? "USB şarj ölçeri toplam giriş akımını gösterir; normal okuma dokunmatik/kamera gibi ilgili hattın sağlam olduğunu kanıtlamaz."
                    : "USB şarjmatik değeri şarj hattını gösterir; anakart boot analizi için DC power supply daha güvenilir olabilir.");
                }

            if (measurement.Contains("Bilinmiyor", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add("Ölçüm tipi bilinmiyorsa amper yorumu düşük güvenle değerlendirilmelidir.");
            }
        }


        /// <summary>
        /// Adds rules taken from OCR or notes attached as image/video evidence. The text is
        /// normalized once and shared by the expansion rules and the checks here.
        /// </summary>
        private static void AddMediaEvidenceRules(
            List<string> areas,
            List<string> checks,
            List<string> separation,
            List<string> warnings,
            string mediaEvidence)
        {
            // Null or whitespace evidence returns before anything is added, including the generic
            // media warning below.
            if (string.IsNullOrWhiteSpace(mediaEvidence))
            {
                return;
            }

            var normalized = NormalizeEvidence(mediaEvidence);
            // The expansion rules run first, so their areas and checks come before the ones this
            // method adds further down.
            AddMediaEvidenceExpansionRules(areas, checks, normalized);
            // This warning is added once for every non-empty evidence text, whether or not any
            // rule below matches.
            warnings.Add("Resim/video kanıtı yardımcı veridir; OCR veya kullanıcı gözlemi mutlaka ölçümle doğrulanmalıdır.");

            // Both decimal separators are listed ("0.01a" and "0,01a"), so the check fires however
            // the reading was typed or recognized.
            if (HasAny(normalized, new[] { "0.00a", "0,00a", "0.01a", "0,01a", "0.06a", "0,06a", "amper", "akim" }))
            {
                checks.Add("Medya kanıtında akım bilgisi var; aynı değer DC power supply veya güvenilir USB ampermetre ile tekrar görülmeli.");
            }

            // A PC-mode word in the evidence adds a separation note. The mode combo is set
            // separately, by ApplyPcModeHint.
            if (HasAny(normalized, new[] { "edl", "9008", "brom", "preloader", "fastboot", "adb", "download mode" }))
            {
                separation.Add("Medya/nota göre PC modu görülebiliyor; bu bilgi yazılım-donanım ayrımında öncelikli kanıt olarak kullanılmalı.");
            }

            if (HasAny(normalized, new[] { "mi logo", "redmi logo", "logo geliyor", "bootloop", "restart", "reset" }))
            {
                areas.Add("Medya kanıtı logo/bootloop davranışını destekliyor: firmware, storage, batarya ve PMIC hattı birlikte incelenmeli.");
            }

            if (HasAny(normalized, new[] { "sarj almiyor", "charging", "usb", "type-c", "soket" }))
            {
                areas.Add("Medya kanıtı şarj/USB hattını işaret ediyor: soket, VBus/CC/data hattı ve şarj entegresi kontrol edilmeli.");
            }

            if (HasAny(normalized, new[] { "goruntu yok", "ekran yok", "backlight", "display" }))
            {
                areas.Add("Medya kanıtı görüntü tarafını işaret ediyor: cihaz boot ediyor mu ayrılmalı, sonra ekran/backlight hattı ölçülmeli.");
            }
        }

        /// <summary>
        /// Adds subsystem-specific areas and checks from evidence text that the caller has already
        /// normalized. It writes only to areas and checks. Each block is tested independently.
        /// </summary>
        private static void AddMediaEvidenceExpansionRules(List<string> areas, List<string> checks, string normalized)
        {
            if (HasAny(normalized, new[] { "sarj olmuyor", "sicaklik uyarisi", "temperature warning", "ntc", "type-c", "usb port", "charger port" }))
            {
                areas.Add("Medya/not sarj davranisini destekliyor: soket, VBUS/CC/data, OVP/ESD, charger/PMIC ve batarya NTC/ID/data zinciri ayrilmali.");
                checks.Add("Sarj kanitinda soket/alt kart denenmisse VBUS, CC1/CC2, BAT_NTC/BAT_ID/BAT_DATA ve charger enable hatti olculmeli.");
            }

            if (HasAny(normalized, new[] { "kamera", "camera", "selfie", "camera failed", "camera error" }))
            {
                areas.Add("Medya/not kamera davranisini destekliyor: kamera modulu degil; once kamera besleme, I2C/MIPI data, reset/clock ve ara komponent sirasi olculmeli.");
                checks.Add("Kamera kanitinda ayni ariza yedek kamera ile devam ediyorsa kamera soketi, 1.8/2.8V besleme, CAM_RST/CAM_CLK ve ISP/CPU haberlesmesi ayrilmalidir.");
            }

            if (HasAny(normalized, new[] { "dokunmatik", "touch", "basmiyor", "dokunma", "hayalet" }))
            {
                areas.Add("Medya/not dokunmatik tarafini destekliyor: panel denenmeden sonra touch IC, TP_RST/INT, I2C/SPI data, FPC ve CPU-touch haberlesmesi ayrilmali.");
                checks.Add("Touch kanitinda bolgesel basmama varsa cam/panel, tam kayip varsa besleme-reset-data hatti oncelikli kontrol edilmeli.");
            }

            if (HasAny(normalized, new[] { "mikrofon", "mic", "ses", "audio", "ahize", "hoparlor", "zil" }))
            {
                areas.Add("Medya/not ses hattini destekliyor: mikrofon/hoparlor degisiminden once codec besleme, I2S/PDM data, bias, alt board flex ve CPU/audio haberlesmesi ayrilmali.");
                checks.Add("Ses kanitinda tek kanal mi, tum sesler mi, kayit/arama farki mi ayrilmali; bu ayrim codec, sub-board ve CPU hattini degistirir.");
            }

            // The regex catches "rf" only as a whole word: "rf hatti" matches and "interface" does
            // not. It is used instead of HasAny because a bare "rf" substring would hit many
            // unrelated words.
            if (HasAny(normalized, new[] { "sebeke", "servis yok", "baseband", "imei", "sim", "wifi", "bluetooth" }) || Regex.IsMatch(normalized, @"\brf\b"))
            {
                areas.Add("Medya/not baglanti tarafini destekliyor: SIM/RF/Wi-Fi karari icin baseband/IMEI, RF beslemeleri, anten switch ve ilgili data hatlari ayrilmali.");
                checks.Add("RF/baseband kanitinda yazilim-sertifika ayrimi yapilmadan PA/anten karari verilmemeli; IMEI/baseband ve saha testi birlikte okunmali.");
            }

            if (HasAny(normalized, new[] { "parmak izi", "fingerprint", "sensor", "proximity", "gyro", "jiroskop", "ivme", "pusula" }))
            {
                areas.Add("Medya/not sensor tarafini destekliyor: sensor modulu, flex, modele ait IO beslemesi, I2C/SPI data ve sensor hub/CPU haberlesmesi sirayla ayrilmali.");
                checks.Add("Sensor kanitinda tek sensor mu yoksa ortak I2C hattindaki birden fazla sensor mu etkileniyor bakilmali.");
            }

            // This phrase set overlaps the current values checked in AddMediaEvidenceRules, so a
            // note such as "0.01a" adds entries from both methods.
            if (HasAny(normalized, new[] { "hic acilmiyor", "tepki yok", "no power", "0.00a", "0,00a", "0.01a", "0,01a", "takili kaliyor" }))
            {
                areas.Add("Medya/not erken power-on davranisini destekliyor: ana kisa devre, VBAT/VPH_PWR, PMIC enable/reset, CPU ve storage init zinciri ayrilmali.");
                checks.Add("No-power/dusuk akim kanitinda tek amper degeriyle CPU karari verilmemeli; power key, PMIC cikislari, reset/clock ve storage init sirasi olculmeli.");
            }
        }


        /// <summary>
        /// Adds rules from the user's free-text observations, read from the context's
        /// NormalizedEvidence. Unlike AddMediaEvidenceRules there is no empty-text guard; an empty
        /// string simply matches nothing.
        /// </summary>
        private static void AddObservationEvidenceRules(
            List<string> areas,
            List<string> checks,
            List<string> separation,
            List<string> warnings,
            AndroidDiagnosticContext context)
        {
            var normalized = context.NormalizedEvidence;
            // The charging thermal rule adds to all four lists. Its warning notes that the finding
            // is kept even when "no heat" was selected.
            if (HasChargingThermalWarning(normalized))
            {
                areas.Add("Sarj takilinca sicaklik uyarisi: batarya NTC/ID/data hatti, USB/Type-C alt board, charger/PMIC thermal sense ve power path zinciri.");
                checks.Add("Sicaklik uyarisi kontrolu: batarya baska cihazda/cihazda denenmeli; BAT_NTC/BAT_ID/BAT_DATA, USB_THM/CHG_THM, VBUS/CC ve alt board-main flex hatlari sirayla olculmeli.");
                separation.Add("Cihaz gercekten isinmiyorsa bile sicaklik uyarisi yazilimdan once NTC acik/kisa, yanlis direnc okuma, batarya data/ID veya charger thermal sense hatti olarak ayrilmalidir.");
                warnings.Add("Not alaninda sicaklik uyarisi var; 'isinma yok' secilse bile bu bilgi termal sensor/NTC haberlesme hatasi olarak analize dahil edildi.");
            }

            if (HasAny(normalized, new[] { "sivi", "oksit", "su girdi", "su temasi", "nem", "korozyon" }))
            {
                areas.Add("Sivi/oksit kaniti: soket, FPC, alt board, koruma/ESD, modele ait IO ve data hatlari temizlenip olculmeli.");
                checks.Add("Sivi temasinda parca degisiminden once konnektor pinleri, pull-up direncleri, ESD/OVP korumalari ve ortak modele ait IO gerilimi hatlari mikroskopla kontrol edilmeli.");
                warnings.Add("Sivi/oksit notu varsa ariza birden fazla hatta yayilabilir; tek komponent sonucu verilmemelidir.");
            }

            // Both phrase sets must match: a warning/error word and a charging word. An error note
            // unrelated to charging adds nothing.
            if (HasAny(normalized, new[] { "uyari veriyor", "hata veriyor", "warning", "error" }) && HasAny(normalized, new[] { "sarj", "charging", "usb" }))
            {
                checks.Add("Kullanici notundaki uyari metni servis kaniti kabul edildi; ekranda yazan tam uyari, batarya yuzdesi ve sarj takildigi andaki akim degeri kayda eklenmeli.");
            }
        }

        /// <summary>
        /// Returns true only when a temperature-warning phrase and a charging/plug-in phrase both
        /// appear. Each set lists accented and unaccented spellings, so it matches text before or
        /// after accent stripping.
        /// </summary>
        private static bool HasChargingThermalWarning(string normalized)
        {
            return HasAny(normalized, new[] { "sicaklik uyarisi", "sıcaklık uyarısı", "sicaklik hatasi", "sıcaklık hatası", "sicaklik veriyor", "sıcaklık veriyor", "temperature warning", "battery temperature", "temperature too", "thermal warning", "thermal error", "ntc error" })
                && HasAny(normalized, new[] { "sarj", "şarj", "charging", "charger", "usb", "takinca", "takınca", "takildiginda", "takıldığında" });
        }

        /// <summary>
        /// Pre-fills form fields from evidence text and returns the sum of the values returned by
        /// the individual hint steps. Empty or whitespace evidence returns 0 and changes nothing.
        /// </summary>
        private int ApplyMediaHints(string evidenceText)
        {
            if (string.IsNullOrWhiteSpace(evidenceText))
            {
                return 0;
            }

            var applied = 0;
            var normalized = NormalizeEvidence(evidenceText);

            // The model hint gets the raw text so the model name keeps its original casing in the
            // text box. All other hints use the normalized copy.
            applied += ApplyModelHint(evidenceText);

            // The else-if chain lets only the first matching vendor be selected. Text containing
            // both "edl" and "mtk" selects Qualcomm, because Qualcomm is tested first.
            if (HasAny(normalized, new[] { "qualcomm", "snapdragon", "edl", "9008" })) applied += SelectComboByContains(cmbChipset, "Qualcomm");
            else if (HasAny(normalized, new[] { "mtk", "mediatek", "brom", "preloader" })) applied += SelectComboByContains(cmbChipset, "MTK");
            else if (HasAny(normalized, new[] { "exynos" })) applied += SelectComboByContains(cmbChipset, "Exynos");
            else if (HasAny(normalized, new[] { "unisoc", "spreadtrum", "spd" })) applied += SelectComboByContains(cmbChipset, "Unisoc");

            // DC power takes priority: text that mentions both "power supply" and "usb" selects
            // the DC power measurement.
            if (HasAny(normalized, new[] { "dc power", "power supply", "batarya konnektor" })) applied += SelectComboByContains(cmbMeasurement, "DC power");
            else if (HasAny(normalized, new[] { "usb", "sarjmatik", "ampermetre", "charger tester" })) applied += SelectComboByContains(cmbMeasurement, "USB");

            // These four hints are independent of each other, and each can add to the count. The
            // current and PC-mode hints can return 0 when their guards stop them.
            applied += ApplyCurrentHint(normalized);
            applied += ApplySymptomHint(normalized);
            applied += ApplyPcModeHint(normalized);
            applied += ApplyHeatHint(normalized);

            return applied;
        }

        /// <summary>
        /// Fills the model text box from the first model-like match in the evidence. Returns 1 when
        /// it writes the box, otherwise 0.
        /// </summary>
        private int ApplyModelHint(string evidenceText)
        {
            // A model the user has already typed is never overwritten.
            if (!string.IsNullOrWhiteSpace(txtModel.Text))
            {
                return 0;
            }

            // Matches, case-insensitively, one of several brand or model patterns bounded by word
            // breaks, such as an "SM-" code, a brand name followed by letters and digits, or short
            // series codes like "A52 5G" or "S21 Ultra".
            var match = Regex.Match(
                evidenceText,
                @"\b(SM-[A-Z0-9]+|Galaxy\s+[A-Z0-9\s]+|Samsung\s+[A-Z0-9\s]+|S\d{1,2}\s*(Ultra|Plus|FE)?|A\d{2,3}\s*(5G)?|M\d{2,3}\s*(5G)?|Redmi\s+[A-Z0-9\s]+|POCO\s+[A-Z0-9\s]+|Mi\s+\d+[A-Z0-9\s]*|Infinix\s+[A-Z0-9\s]+|Tecno\s+[A-Z0-9\s]+|Realme\s+[A-Z0-9\s]+|Oppo\s+[A-Z0-9\s]+|Vivo\s+[A-Z0-9\s]+)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            if (!match.Success)
            {
                return 0;
            }

            // The match is trimmed, and runs of two or more whitespace characters become one
            // space. For example "Redmi   Note 8" is stored as "Redmi Note 8".
            txtModel.Text = Regex.Replace(match.Value.Trim(), @"\s{2,}", " ");
            return 1;
        }

        /// <summary>
        /// Maps a current value found in the evidence to a current combo bucket. Returns 0 without
        /// selecting anything when it is guarded, nothing matches, or the value falls between
        /// buckets.
        /// </summary>
        private int ApplyCurrentHint(string normalized)
        {
            // When RunningWasSelected reports true for the current and PC-mode selections, the
            // current combo is left as it is.
            if (RunningWasSelected(SelectedText(cmbCurrent), SelectedText(cmbPcMode)))
            {
                return 0;
            }

            // Waveform phrases are checked before numeric values, so "0.06a cekip dusuyor" selects
            // the fluctuating entry, not the 0.03A band.
            if (HasAny(normalized, new[] { "dalgali", "yukselip dusuyor", "cekip dusuyor" }))
            {
                return SelectComboByContains(cmbCurrent, "Dalgal");
            }

            // Matches a whole digit 0-2, a dot or comma, one or two decimals, optional spaces and
            // "a". The lookbehind stops "10.5a" from being read as "0.5a", and the trailing \b
            // rejects "0.5amp".
            var match = Regex.Match(normalized, @"(?<!\d)([0-2])[\.,](\d{1,2})\s*a\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                return 0;
            }

            var whole = int.Parse(match.Groups[1].Value);
            // A single decimal is padded on the right, so "0,3a" gives decimals "30" and a value
            // of 0.30. "0.06a" gives 0 + 6/100 = 0.06.
            var decimals = match.Groups[2].Value.PadRight(2, '0').Substring(0, 2);
            var value = whole + (int.Parse(decimals) / 100d);

            // Values are in steps of 0.01. 0.00 maps to 0.00A; 0.01–0.02 to 0.01A; 0.03–0.07 to
            // 0.03A; 0.10–0.22 to 0.10A; 0.30–0.70 to 0.30A; 1.00–2.99 to "1A ve". For example
            // 0.06 selects the 0.03A bucket.
            if (value <= 0.005) return SelectComboByContains(cmbCurrent, "0.00A");
            if (value <= 0.020) return SelectComboByContains(cmbCurrent, "0.01A");
            if (value >= 0.030 && value <= 0.070) return SelectComboByContains(cmbCurrent, "0.03A");
            if (value >= 0.100 && value <= 0.220) return SelectComboByContains(cmbCurrent, "0.10A");
            if (value >= 0.300 && value <= 0.700) return SelectComboByContains(cmbCurrent, "0.30A");
            if (value >= 1.000) return SelectComboByContains(cmbCurrent, "1A ve");
            // Gap values (0.08–0.09, 0.23–0.29 and 0.71–0.99) fall through to here, and the combo
            // stays unchanged.
            return 0;
        }

        /// <summary>
        /// Picks one symptom from the evidence. The checks run in a fixed order and the first match
        /// returns, so "logo geliyor, kamera calismiyor" selects only the logo entry.
        /// </summary>
        private int ApplySymptomHint(string normalized)
        {
            if (HasAny(normalized, new[] { "mi logo", "redmi logo", "logo geliyor", "logo gelip", "bootloop", "restart", "reset atiyor", "resetliyor", "surekli reset" }))
            {
                return SelectComboByContains(cmbSymptom, "logo");
            }

            if (HasAny(normalized, new[] { "hic acilmiyor", "no power", "dead boot" }))
            {
                return SelectComboByContains(cmbSymptom, "Hiç");
            }

            // Thermal-warning phrases are checked before the plain "not charging" phrases, and the
            // two lines pass different needles ("arj" and "Şarj") to SelectComboByContains.
            if (HasAny(normalized, new[] { "sarz almiyor", "sicaklik uyarisi", "temperature warning", "battery temperature", "ntc error" })) return SelectComboByContains(cmbSymptom, "arj");
            if (HasAny(normalized, new[] { "sarj almiyor", "charging problem", "not charging" })) return SelectComboByContains(cmbSymptom, "Şarj");
            if (HasAny(normalized, new[] { "fastboot" })) return SelectComboByContains(cmbSymptom, "Fastboot");
            if (HasAny(normalized, new[] { "pc goruyor ama" })) return SelectComboByContains(cmbSymptom, "PC goruyor");
            if (HasAny(normalized, new[] { "goruntu yok", "display yok", "backlight yok" })) return SelectComboByContains(cmbSymptom, "Goruntu");
            // This heat line comes before camera, audio, touch and network, so evidence that
            // mentions "sicak" and a camera fault selects the heat symptom.
            if (HasAny(normalized, new[] { "isiniyor", "heat", "sicak" })) return SelectComboByContains(cmbSymptom, "Isiniyor");
            if (HasAny(normalized, new[] { "kamera", "camera", "camera failed", "on kamera", "arka kamera" })) return SelectComboByContains(cmbSymptom, "Kamera");
            if (HasAny(normalized, new[] { "mikrofon", "mic", "ahize", "hoparlor", "speaker", "audio", "ses yok" })) return SelectComboByContains(cmbSymptom, "Mikrofon");
            if (HasAny(normalized, new[] { "dokunmatik", "touch", "ghost touch", "basmiyor" })) return SelectComboByContains(cmbSymptom, "Dokunmatik");
            if (HasAny(normalized, new[] { "sebeke", "imei", "baseband", "sim", "sinyal yok" })) return SelectComboByContains(cmbSymptom, "Sebeke");

            return 0;
        }

        /// <summary>
        /// Maps connection-mode words in the evidence to a PC-mode combo item. The first match
        /// wins, and 0 is returned when nothing matches.
        /// </summary>
        private int ApplyPcModeHint(string normalized)
        {
            // An existing selection that starts with "Android açık —" (ordinal comparison) is
            // kept, so evidence text cannot replace a running-device mode.
            if (SelectedText(cmbPcMode).StartsWith("Android açık —", StringComparison.Ordinal))
            {
                return 0;
            }

            // EDL/9008 is tested before BROM and Preloader, so text that mentions both "edl" and
            // "brom" selects 9008.
            if (HasAny(normalized, new[] { "9008", "edl", "qdloader" })) return SelectComboByContains(cmbPcMode, "9008");
            if (HasAny(normalized, new[] { "brom" })) return SelectComboByContains(cmbPcMode, "BROM");
            if (HasAny(normalized, new[] { "preloader", "da tepki" })) return SelectComboByContains(cmbPcMode, "Preloader");
            if (HasAny(normalized, new[] { "fastboot" })) return SelectComboByContains(cmbPcMode, "Fastboot");
            if (HasAny(normalized, new[] { "adb" })) return SelectComboByContains(cmbPcMode, "ADB");
            if (HasAny(normalized, new[] { "download mode", "odin mode" })) return SelectComboByContains(cmbPcMode, "Samsung Download");
            // The "PC does not see it" phrases are tested last, so any detected mode word
            // elsewhere in the text takes priority over them.
            if (HasAny(normalized, new[] { "pc gormuyor", "pc hic gormuyor", "usb gormuyor" })) return SelectComboByContains(cmbPcMode, "Hic");

            return 0;
        }
    }
}
