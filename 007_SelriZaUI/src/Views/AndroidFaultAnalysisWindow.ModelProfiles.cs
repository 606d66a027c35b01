/*
 * Builds the device-model part of the Android fault analysis from normalized free text. It picks a
 * brand or series hardware profile with a check hint for each issue area, and turns issue areas
 * into short titles. It also adds component-chain guidance to lists the caller passes in, collects
 * detected issue areas without duplicates, and finds parts the user says were already tried or
 * replaced. All members are static and keep no state of their own; they only read the text and
 * context they are given and append to the caller's lists. Callers pass in text that is already
 * normalized; the profile and eliminated-part lookups search that text with keywords and regular
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace SelriZa.UI.Views;

public partial class AndroidFaultAnalysisWindow : Window
{
    /// <summary>
    /// Tests the normalized text against brand and series keywords in a fixed order and returns the
    /// first profile that matches, or AndroidModelProfile.Unknown. The order of the branches
    /// decides the result. For example, "mi 11 ultra" also contains "mi ", so it would fall into
    /// the generic Xiaomi branch if that branch were tested first. Each PreferredChecks dictionary
    /// holds only the issue areas written into it, so a lookup for a missing area finds no entry.
    /// </summary>
    private static AndroidModelProfile ResolveAndroidModelProfile(string normalized)
    {
        // This single-model branch sits above the generic Xiaomi branch so that its more specific
        // profile wins. Its dictionary has entries for ten issue areas.
        if (HasAny(normalized, "mi 11 ultra", "m2102k1g", "m2102k1c", "star"))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Xiaomi Mi 11 Ultra",
                SocFamily: "Xiaomi Snapdragon 888 / Qualcomm ailesi",
                Architecture: "Sema yoksa sarj arizasinda sadece USB soket denmemeli; alt board, ara flex, VBUS/CC/data, batarya NTC/ID ve PMIC/power path sirayla ayrilmalidir.",
                Confidence: "Bu modelde kesin entegre ismi icin boardview gerekir; SelriZa sadece model ailesine gore kontrol sirasi verir, olcum olmadan anakart/CPU karari vermez.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PMIC/PMI enable, PWRKEY, XO/CLK, VDD_MX/VDD_CX, RAM rails ve UFS power sequence ayrilmali.",
                    [AndroidIssueArea.Charging] = "Alt sarj boardu ve ana board ara flexi birlikte kontrol edilmeli; VBUS, CC hatlari, batarya NTC/ID ve sarj/power path olcumleri ayrilmadan tek parca sonucu verilmemeli.",
                    [AndroidIssueArea.BootStorage] = "Snapdragon/UFS mimarisinde EDL/9008, logo reset ve dusuk akim davranisi birlikte okunmali; firmware, UFS besleme/clock/reset/data ve CPU-UFS haberlesmesi sirayla ayrilmali.",
                    [AndroidIssueArea.Camera] = "Kamera arizasinda modul denenmisse kamera soketi, kamera beslemeleri, MCLK/RESET/I2C/CSI ve ISP/CPU haberlesme hatti model uzerinde takip edilmeli.",
                    [AndroidIssueArea.Display] = "AMOLED/display bias, MIPI DSI, panel reset/TE ve ekran soketi olculmeli; cihaz boot ediyor mu ayrilmali.",
                    [AndroidIssueArea.Touch] = "Touch modele ait IO gerilimi, TP_RST/INT ve I2C/SPI hatti ekran/touch denendikten sonra one alinir.",
                    [AndroidIssueArea.Audio] = "Ses arizasinda alt board/flex, codec/amp, bias ve I2S/PCM/PDM hatlari ayrilmali; parca denenmisse anakart hatlari one alinir.",
                    [AndroidIssueArea.Network] = "SIM hatlari, RF PMIC/PA/LNA, antenna switch, modem firmware ve NV/EFS benzeri veri ayrimi yapilmali.",
                    [AndroidIssueArea.Sensor] = "Proximity/gyro/fingerprint sensor rail, modele ait IO beslemesi, I2C/SPI ve sensor hub/AP haberlesmesi ayrilmali.",
                    [AndroidIssueArea.UsbPc] = "Type-C soket, CC1/CC2, D+/D-, ESD/USB switch, USB PHY ve EDL/Fastboot/ADB enumerate tepkisi ayrilmali."
                });
        }

        // This branch runs before every Samsung check. Any text that contains one of these
        // keywords gets the Xiaomi family profile, even if it also holds a Samsung-style model
        // code.
        if (HasAny(normalized, "redmi", "poco", "xiaomi", "mi "))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Xiaomi / Redmi / POCO ailesi",
                SocFamily: "Xiaomi ailesi; Qualcomm veya MTK varyanta gore degisir",
                Architecture: "Model tam eslesmediyse once codename/chipset dogrulanmali; alt board, ara flex, PMIC ve storage mimarisi modelden modele degisir.",
                Confidence: "Xiaomi ailesinde ayni ticari modelin bolge/chipset varyanti olabilir; kesin sonuc icin model kodu/codename ve boardview gerekir.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PMIC/PMI enable, PWRKEY, XO/CLK, VCORE/VPROC veya VDD_MX/VDD_CX, RAM ve storage rails sirayla kontrol edilmeli.",
                    [AndroidIssueArea.Charging] = "USB soket, alt board, ara flex, CC/VBUS, batarya NTC/ID, charger IC/PMIC power path sirayla kontrol edilmeli.",
                    [AndroidIssueArea.BootStorage] = "EDL/BROM/Fastboot davranisi chipset ayrimi icin onemli; UFS/eMMC VCC/VCCQ, clock/reset/data, bootloader/vendor/modem partition ayrimi yapilmali.",
                    [AndroidIssueArea.Camera] = "Kamera modulunden sonra AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari; gerekirse camera LDO/switch kontrol edilmeli.",
                    [AndroidIssueArea.Display] = "Ekran soketi, display bias/backlight, MIPI DSI, panel reset/TE ve cihaz boot davranisi ayrilmali.",
                    [AndroidIssueArea.Touch] = "Touch besleme, TP_RST/INT, I2C/SPI ve FPC izi olculmeli; ekran denendiyse data/logic hattina gecilmeli.",
                    [AndroidIssueArea.Audio] = "Alt board/flex, MIC_BIAS, codec/amp, PDM/I2S/PCM hatlari ve anakart uzeri audio yolu ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM VCC/CLK/RST/DATA, RF PMIC, PA/LNA, antenna switch, modem firmware ve NV/EFS ayrimi yapilmali.",
                    [AndroidIssueArea.Sensor] = "Sensor modele ait IO gerilimi, reset/interrupt, I2C/SPI bus ve sensor hub/AP hatti model uzerinde takip edilmeli.",
                    [AndroidIssueArea.UsbPc] = "Type-C CC1/CC2, D+/D-, ESD/USB switch, USB PHY ve EDL/Fastboot/ADB modu birlikte okunmali."
                });
        }

        // The pattern takes bare A-series codes that start a word and are followed by whitespace,
        // end of text or a letter. For example, "a52 " matches as a52 plus a space, "a05s" matches
        // a05 followed by the letter s, and "a125" matches through the three-digit form. This
        // profile has no Sensor or UsbPc entry.
        if (HasAny(normalized, "sm-a", "galaxy a", "samsung a")
            || Regex.IsMatch(normalized, @"\b(a0?\d{2}|a\d{2,3})(\s|$|[a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Samsung Galaxy A serisi",
                SocFamily: "Samsung orta segment; sub PBA/main flex/OVP/IF-PMIC ve Exynos/Qualcomm/MTK varyanta gore degisir",
                Architecture: "A serisinde once model kodu ve board revizyonu, sonra sub-board/main-flex, OVP/ESD, IF-PMIC/charger, PMIC power sequence ve UFS/eMMC hatlari ayrilmalidir.",
                Confidence: "A serisinde ayni ariza alt board, main flex veya anakart uzerindeki OVP/IF-PMIC tarafindan uretilebilir; olcum olmadan tek parca sonucu verilmez.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT, VPH_PWR, PMIC enable, PWRKEY, reset/clock ve UFS/eMMC power sequence sirayla okunmali.",
                    [AndroidIssueArea.Charging] = "Sub-board, main flex, VBUS, CC1/CC2, OVP/ESD, IF-PMIC/charger IC ve batarya NTC/ID hatti ayrilmali.",
                    [AndroidIssueArea.Display] = "Ekran soketi, AMOLED/LCD bias, backlight veya ELVDD/ELVSS, MIPI DSI ve panel reset/TE hatlari olculmeli.",
                    [AndroidIssueArea.Touch] = "Touch besleme, TP_RST, TP_INT ve I2C/SPI hatlari ekrandan sonra kontrol edilmeli.",
                    [AndroidIssueArea.Audio] = "Alt board mikrofon, main flex, MIC_BIAS, audio codec/amp ve I2S/PDM hatlari ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM VCC/CLK/RST/DATA, anten/sub-board, RF switch/PA ve baseband/modem/EFS ayrimi yapilmali.",
                    [AndroidIssueArea.BootStorage] = "Download Mode varsa firmware/PIT/UFS ayrimi; yoksa PMIC sekans, UFS VCC/VCCQ/CLK/RST/DATA ve CPU hattlari olculmeli.",
                    [AndroidIssueArea.Camera] = "Kamera AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari modulden sonra one alinir."
                });
        }

        // The pattern takes codes such as "m31" or "m21s". "mi 11" does not match, because the
        // letter i follows the m and not a digit. This profile fills only five issue areas:
        // PowerNoBoot, Charging, Network, BootStorage and Display.
        if (HasAny(normalized, "sm-m", "galaxy m", "samsung m")
            || Regex.IsMatch(normalized, @"\b(m\d{2,3})(\s|$|[a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Samsung Galaxy M serisi",
                SocFamily: "Samsung M serisi; batarya/sub-board/main-flex/PMIC ve RF mimarisi modele gore degisir",
                Architecture: "M serisinde batarya, sub-board, main flex, OVP/ESD, IF-PMIC/charger, RF anten yolu ve UFS/eMMC beslemeleri birlikte kontrol edilmelidir.",
                Confidence: "Yuksek batarya kapasitesi ve sub-board/main-flex yapisi nedeniyle soket/flex temaslari olcumle elenmeden anakart karari verilmez.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PWRKEY, PMIC reset, RAM/storage rails ve ana kisa devre kontrolu onceliklidir.",
                    [AndroidIssueArea.Charging] = "USB/sub-board, main flex, VBUS/CC, OVP/ESD, charger IC, BAT_ID/NTC ve PMIC power path sirayla ayrilmali.",
                    [AndroidIssueArea.Network] = "Anten/sub-board, SIM hatlari, RF PMIC/PA/LNA ve modem/baseband durumu birlikte okunmali.",
                    [AndroidIssueArea.BootStorage] = "Download Mode, PIT/firmware, UFS/eMMC VCC/VCCQ, clock/reset/data ve CPU-storage haberlesmesi ayrilmali.",
                    [AndroidIssueArea.Display] = "Ekran/FPC, display bias/backlight, MIPI DSI ve panel reset/TE hatlari olculmeli."
                });
        }

        // The pattern takes forms such as "s23 ultra", "s21fe", "note 20" and "z flip". The plain
        // keywords "fold" and "flip" also send any text that contains them here. This profile has
        // no BootStorage or UsbPc entry.
        if (HasAny(normalized, "sm-s", "galaxy s", "samsung s", "sm-n", "galaxy note", "fold", "flip", "sm-f")
            || Regex.IsMatch(normalized, @"\b(s\d{1,2}\s*(ultra|plus|fe)?|note\s*\d{1,2}|z\s*(fold|flip))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Samsung S/Note/Fold/Flip serisi",
                SocFamily: "Samsung ust segment; Type-C controller, wireless charge, OVP/IF-PMIC, coklu flex, RF/baseband ve AMOLED/MIPI mimarisi yogun",
                Architecture: "Bu serilerde Type-C/PD controller, wireless charge, OVP/IF-PMIC, sub-board/main-flex, RF/baseband, display/touch flex ve UFS power sequence birlikte degerlendirilmelidir.",
                Confidence: "Fold/Flip modellerde menteşe flex ve coklu ekran/sensor yolu ayrica risklidir; boardview olmadan kesin komponent adi verilmez.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PMIC enable, PS_HOLD, reset/clock, RAM/UFS rails ve wireless/USB tetikleme hattlari okunmali.",
                    [AndroidIssueArea.Charging] = "Type-C/PD controller, CC1/CC2, VBUS, OVP/ESD, IF-PMIC/charger, wireless charge etkisi ve batarya NTC/ID ayrilmali.",
                    [AndroidIssueArea.Display] = "AMOLED ELVDD/ELVSS, display bias, MIPI DSI, panel ID, reset/TE ve Fold/Flip flex hatlari kontrol edilmeli.",
                    [AndroidIssueArea.Touch] = "Touch controller, digitizer flex, modele ait IO beslemesi, TP_RST/INT ve I2C/SPI hatlari ekran degisiminden sonra olculmeli.",
                    [AndroidIssueArea.Audio] = "Codec/amp, MIC_BIAS, PDM/I2S/PCM, alt/ust mikrofon yolları ve flex/soket ayrimi yapilmali.",
                    [AndroidIssueArea.Network] = "Baseband, RF PMIC, PA/LNA, antenna switch, RFFE bus, SIM/eSIM ve modem firmware/EFS ayrimi yapilmali.",
                    [AndroidIssueArea.Sensor] = "Hall, proximity, gyro, fingerprint ve Fold/Flip flex uzerindeki sensor bus hatlari model bazli ayrilmali.",
                    [AndroidIssueArea.Camera] = "Kamera power rail, MCLK/reset/I2C/CSI ve ISP/CPU haberlesmesi kamera denenmisse one alinir."
                });
        }

        // This is the catch-all for Samsung text that no series branch matched. It is placed after
        // the series branches so their more specific guidance wins. It has no Sensor or UsbPc
        // entry.
        if (HasAny(normalized, "samsung", "sm-"))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Samsung Galaxy ailesi",
                SocFamily: "Samsung; Exynos/Qualcomm/MTK varyanta gore degisir",
                Architecture: "Samsung modellerde sub-board, main flex, OVP/ESD, IF-PMIC/charger, PMIC, RF/baseband, PIT/firmware, UFS/eMMC ve Download Mode bilgisi birlikte okunmalidir.",
                Confidence: "Samsung model kodu, seri ailesi ve board revizyonu olmadan kesin komponent soylenmez; Download Mode ve olcum kaydi oncelikli kanittir.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PMIC enable, PWRKEY, reset/clock, RAM ve UFS/eMMC beslemeleri ayrilmali.",
                    [AndroidIssueArea.Charging] = "Sub-board, main flex, VBUS/CC, OVP/ESD, IF-PMIC/charger IC, batarya NTC/ID ve PMIC power path ayrilmali.",
                    [AndroidIssueArea.BootStorage] = "Download Mode varsa yazilim/PIT/UFS ayrimi yap; yoksa power sekansi ve storage beslemeleri olculmeli.",
                    [AndroidIssueArea.Display] = "Ekran beslemeleri, backlight/bias, MIPI DSI, reset/TE ve panel ID hatlari olculmeli.",
                    [AndroidIssueArea.Touch] = "Touch modele ait IO gerilimi, reset, interrupt ve I2C/SPI hatlari ekran/touch parcasindan sonra kontrol edilmeli.",
                    [AndroidIssueArea.Audio] = "MIC_BIAS, codec/amp, I2S/PDM/PCM ve alt/ust mikrofon flex yollari ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM hatlari, RF PMIC, PA/LNA, antenna switch, RFFE ve modem/EFS/baseband ayrimi yapilmali.",
                    [AndroidIssueArea.Camera] = "Kamera AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari modulden sonra kontrol edilmeli."
                });
        }

        // The branch is reached only when no Xiaomi or Samsung keyword or pattern matched first.
        // Its boot/storage hint splits the advice by chipset boot mode.
        if (HasAny(normalized, "oppo", "realme", "vivo", "oneplus", "iqoo"))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Oppo / Realme / Vivo ailesi",
                SocFamily: "BBK ailesi; Qualcomm/MTK varyanta gore alt board, ara flex, PMIC ve camera/display LDO mimarisi degisir",
                Architecture: "Bu ailede once model kodu ve chipset, sonra alt board-main flex, charger/OVP, PMIC, camera/display LDO, RF ve storage hatlari ayrilmalidir.",
                Confidence: "Ayni model farkli bolge ve chipsetle gelebilir; kesin entegre adi icin boardview/sema veya olcum kaydi gerekir.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH_PWR, PMIC enable, PWRKEY, VCORE/VPROC veya VDD_CX/MX, RAM ve storage rails sirayla kontrol edilmeli.",
                    [AndroidIssueArea.Charging] = "Alt board, ara flex, Type-C CC/VBUS, OVP/ESD, charger IC, BAT_ID/NTC ve PMIC power path ayrilmali.",
                    [AndroidIssueArea.BootStorage] = "MTK ise BROM/Preloader, Qualcomm ise EDL/9008/Fastboot tepkisi; UFS/eMMC VCC/VCCQ/CLK/RST/DATA ve firmware ayrimi yapilmali.",
                    [AndroidIssueArea.Camera] = "Kamera modulu denendiyse camera LDO/switch, AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari one alinir.",
                    [AndroidIssueArea.Display] = "Display bias/backlight, AMOLED/LCD besleme, MIPI DSI, panel reset/TE ve ekran FPC yolu ayrilmali.",
                    [AndroidIssueArea.Touch] = "Touch modele ait IO gerilimi, TP_RST/INT, I2C/SPI ve ekran/touch FPC izi kontrol edilmeli.",
                    [AndroidIssueArea.Audio] = "Alt board mic, MIC_BIAS, codec/amp, PDM/I2S/PCM ve main flex audio hatlari ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM hatlari, RF PMIC/PA/LNA, antenna switch, modem firmware/NV ve baseband supply ayrilmali.",
                    [AndroidIssueArea.Sensor] = "Sensor modele ait IO gerilimi, I2C/SPI, interrupt/reset ve sensor hub/AP haberlesmesi ayrilmali.",
                    [AndroidIssueArea.UsbPc] = "Type-C CC/D+/D-, ESD/USB switch, USB PHY ve PC boot modu tepkisi birlikte okunmali."
                });
        }

        // This profile asks for the PC port response (BROM/Preloader/SPD) before any boot or
        // storage decision, and its USB hint includes driver and DA/SPD enumeration.
        if (HasAny(normalized, "infinix", "tecno", "itel"))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Infinix / Tecno / Itel ailesi",
                SocFamily: "Transsion ailesi; MTK/Unisoc agirlikli, BROM/Preloader/SPD boot ve eMMC/UFS ayrimi onemli",
                Architecture: "Bu ailede once chipset ve PC modu, sonra VBAT/PMIC, VIO18, eMMC/UFS, alt board/flex, RF ve display/camera LDO hatlari okunmalidir.",
                Confidence: "MTK ve Unisoc varyantlari farkli davranir; BROM/Preloader/SPD port tepkisi olmadan boot/storage karari verilmemelidir.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT, VPH/VSYS, PMIC enable, VPROC/VCORE, VIO18, RAM ve eMMC/UFS rails sirayla kontrol edilmeli.",
                    [AndroidIssueArea.Charging] = "USB soket, alt board, VBUS/ID/CC, charger IC, BAT_ID/NTC ve PMIC power path ayrilmali.",
                    [AndroidIssueArea.BootStorage] = "MTK BROM/Preloader veya Unisoc/SPD tepkisi, eMMC/UFS VCC/VCCQ, CLK/RST/CMD/DATA ve firmware ayrimi yapilmali.",
                    [AndroidIssueArea.Camera] = "Camera AVDD/DVDD/IOVDD, MCLK, reset, I2C/CSI ve LDO/switch cikislari olculmeli.",
                    [AndroidIssueArea.Display] = "LCD/AMOLED besleme, backlight/bias, MIPI DSI ve panel reset/TE hattlari ayrilmali.",
                    [AndroidIssueArea.Touch] = "Touch VDD/IO, TP_RST/INT, I2C/SPI ve FPC/soket oksit kontrol edilmeli.",
                    [AndroidIssueArea.Audio] = "MIC_BIAS, alt board mic, speaker amp, codec ve PDM/I2S/PCM hatlari ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM hatlari, RF supply, PA/LNA, antenna switch ve NV/baseband bilgisi birlikte okunmali.",
                    [AndroidIssueArea.Sensor] = "Sensor VDD/modele ait IO gerilimi, I2C/SPI bus, interrupt/reset ve sensor hub hatti kontrol edilmeli.",
                    [AndroidIssueArea.UsbPc] = "USB D+/D-, ID/CC, ESD, boot port ve driver/DA/SPD enumerate tepkisi ayrilmali."
                });
        }

        // This is the last brand branch. If it does not match, control falls through to the
        // Unknown profile.
        if (HasAny(normalized, "huawei", "honor"))
        {
            return new AndroidModelProfile(
                IsRecognized: true,
                Family: "Huawei / Honor ailesi",
                SocFamily: "Kirin/Qualcomm/MTK varyantli; battery ID/NTC, PMIC, RF/baseband ve storage power sequence kritik",
                Architecture: "Huawei/Honor modellerde once chipset ve model kodu, sonra batarya ID/NTC, PMIC/charge path, RF/baseband, camera/display LDO ve UFS/eMMC hatlari ayrilmalidir.",
                Confidence: "Kirin ve Qualcomm/MTK mimarisi farkli oldugu icin boardview olmadan kesin entegre adi verilmemelidir.",
                PreferredChecks: new Dictionary<AndroidIssueArea, string>
                {
                    [AndroidIssueArea.PowerNoBoot] = "VBAT/VPH, PMIC enable, PWRKEY, reset/clock, CPU/RAM rails ve UFS/eMMC power sequence olculmeli.",
                    [AndroidIssueArea.Charging] = "USB soket, VBUS/CC, charger/PMIC, battery ID/NTC ve power path ayrilmali.",
                    [AndroidIssueArea.BootStorage] = "Firmware, eRecovery/fastboot tepkisi, UFS/eMMC VCC/VCCQ/CLK/RST/DATA ve CPU-storage haberlesmesi ayrilmali.",
                    [AndroidIssueArea.Camera] = "Camera LDO, AVDD/DVDD/IOVDD, MCLK, reset, I2C ve CSI hatlari modulden sonra kontrol edilmeli.",
                    [AndroidIssueArea.Display] = "Display bias/backlight, MIPI DSI, panel reset/TE ve ekran FPC hatlari ayrilmali.",
                    [AndroidIssueArea.Touch] = "Touch modele ait IO gerilimi, reset/interrupt, I2C/SPI ve panel/touch firmware ayrimi yapilmali.",
                    [AndroidIssueArea.Audio] = "MIC_BIAS, codec/amp, PDM/I2S/PCM ve alt/ust mikrofon hatlari ayrilmali.",
                    [AndroidIssueArea.Network] = "SIM, RF PMIC, PA/LNA, antenna switch, baseband ve modem/NV ayrimi birlikte okunmali.",
                    [AndroidIssueArea.Sensor] = "Sensor modele ait IO gerilimi, I2C/SPI bus, interrupt/reset ve sensor hub/AP hatti ayrilmali.",
                    [AndroidIssueArea.UsbPc] = "USB D+/D-/CC, ESD/USB switch, fastboot/Hisuite/ADB tepkisi ve driver ayrimi yapilmali."
                });
        }

        // Returned when no branch above matched the text.
        return AndroidModelProfile.Unknown;
    }

    /// <summary>
    /// Maps each listed issue area to the short Turkish label used in the generated messages. Any
    /// other value, such as an integer cast to the enum, gives the generic "ariza".
    /// </summary>
    private static string GetIssueTitle(AndroidIssueArea issue)
    {
        return issue switch
        {
            AndroidIssueArea.PowerNoBoot => "power/no-boot",
            AndroidIssueArea.Camera => "kamera",
            AndroidIssueArea.Audio => "ses",
            AndroidIssueArea.Charging => "sarj",
            AndroidIssueArea.Touch => "dokunmatik",
            AndroidIssueArea.Display => "goruntu",
            AndroidIssueArea.BootStorage => "boot/storage",
            AndroidIssueArea.Network => "sebeke/RF",
            AndroidIssueArea.Sensor => "sensor",
            AndroidIssueArea.UsbPc => "USB/PC",
            _ => "ariza"
        };
    }

    /// <summary>
    /// Appends one line to each of areas, checks and separation for one suspected component chain.
    /// It adds a warning line only when the context reports a replaced part. The lists belong to
    /// the caller and are only appended to, so calling twice with the same title adds the lines
    /// twice.
    /// </summary>
    private static void AddComponentChain(
        List<string> areas,
        List<string> checks,
        List<string> separation,
        List<string> warnings,
        AndroidDiagnosticContext context,
        string title,
        string chain,
        string note)
    {
        // ResolveChainConfidence returns one fixed label, so every area line ends the same way.
        // For example, the title "Kamera" with the chain "modul > soket" gives "Kamera: modul >
        // soket. Doğrulama: Ölçümle doğrulanmadı."
        var confidence = ResolveChainConfidence(context);
        areas.Add($"{title}: {chain}. Doğrulama: {confidence}.");
        // The template fixes the measurement order the same way for every title. It goes from a
        // visual check of part and socket, to supply voltage, to reset/clock/data lines, to
        // intermediate components, and ends at the CPU/BGA communication line.
        checks.Add($"{title} kontrolu: once parca/soket gorsel kontrolu, sonra besleme voltaji, sonra reset/clock/data hatti, sonra ara komponent ve en son CPU/BGA haberlesme hatti olculmelidir.");
        // The note is stored exactly as given, with no title prefix, so the caller must word it to
        // stand on its own.
        separation.Add(note);
        // When the user says the part was tried or changed, this warning keeps the same part from
        // being named again as the sure fault and moves attention to the line and the board chain.
        if (context.HasReplacementEvidence)
        {
            warnings.Add($"{title}: kullanici parca denendi/degisti bilgisi verdiyse ayni parca tekrar kesin ariza diye yazilmaz; hat ve anakart zinciri one alinir.");
        }
    }

    /// <summary>
    /// Returns the same "not verified by measurement" label whatever the context holds.
    /// AddComponentChain therefore never marks a chain as confirmed.
    /// </summary>
    private static string ResolveChainConfidence(AndroidDiagnosticContext context)
    {
        return "Ölçümle doğrulanmadı";
    }

    /// <summary>
    /// Adds the issue only when a keyword hits and the area is not already in the list. This keeps
    /// the list free of duplicates and in the order the areas were first found, so several calls
    /// for one area with different keyword sets add it at most once.
    /// </summary>
    private static void AddIssueIf(List<AndroidIssueArea> issues, AndroidIssueArea issue, string text, params string[] keywords)
    {
        if (HasAny(text, keywords) && !issues.Contains(issue))
        {
            issues.Add(issue);
        }
    }

    /// <summary>
    /// Collects labels for parts the text says were tried, replaced or found good. Each
    /// AddEliminatedIf call checks one label against its own keywords, and the result follows the
    /// order of these calls.
    /// </summary>
    private static List<string> FindEliminatedParts(string normalized)
    {
        var result = new List<string>();
        AddEliminatedIf(result, normalized, "Kamera modulu", "kamera", "camera");
        // The screen and touch keywords all lead to one combined label, so "lcd degisti" and
        // "touch denendi" give the same entry.
        AddEliminatedIf(result, normalized, "Ekran / touch panel", "ekran", "panel", "display", "lcd", "amoled", "touch", "dokunmatik");
        AddEliminatedIf(result, normalized, "Batarya", "batarya", "battery");
        AddEliminatedIf(result, normalized, "Sarj soketi / alt board", "sarj soket", "type-c", "alt board", "sub board", "dock");
        AddEliminatedIf(result, normalized, "Mikrofon / hoparlor / ahize", "mikrofon", "mic", "hoparlor", "speaker", "ahize");
        AddEliminatedIf(result, normalized, "Sensor parcasi", "sensor", "proximity", "jiroskop", "gyro");
        AddEliminatedIf(result, normalized, "UFS / eMMC", "ufs denendi", "emmc denendi", "storage denendi");
        // Removes labels that differ only in letter case and keeps the first one in call order.
        return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Adds the label when at least one clause of the text pairs a component keyword with an action
    /// word within 45 characters, in either order, and that clause holds no negation phrase.
    /// </summary>
    private static void AddEliminatedIf(List<string> result, string normalized, string label, params string[] componentKeywords)
    {
        // Escaping makes each keyword match as literal text, including the hyphen in "type-c" and
        // the spaces in multi-word keywords. The keywords are then joined into one alternation.
        var escapedKeywords = string.Join("|", componentKeywords.Select(Regex.Escape));
        // "saglam" is an action word but also begins the negation "saglam degil". Only the
        // negation filter below stops a clause like "kamera saglam degil" from counting as proof.
        const string actionWords = "denendi|degisti|degistirildi|test edildi|saglam|yeni takildi|orjinal denendi|orijinal denendi";
        // The 45-character window links a keyword to a nearby action word. For example, in "kamera
        // modulu yeni takildi" there are 8 characters between "kamera" and "yeni takildi", so the
        // first alternative matches. The reverse order, as in "denendi yeni ekran", matches
        // through the second alternative.
        var pattern = $@"({escapedKeywords}).{{0,45}}({actionWords})|({actionWords}).{{0,45}}({escapedKeywords})";

        // Splitting on periods, semicolons and newlines stops a keyword in one sentence from
        // pairing with an action word in another. For example, "ekran degisti; kamera saglam
        // degil" lets only the first clause count toward the screen label.
        var clauses = Regex.Split(normalized, @"[.;\n]");
        // A negation phrase rejects the whole clause, even if another component in it was
        // confirmed. "ekran degisti ama kamera denenmedi" adds no label at all. The negation test
        // is run without RegexOptions, so it matches these phrases only in the case written here.
        if (clauses.Any(clause =>
            !Regex.IsMatch(clause, @"denenmedi|degistirilmedi|test edilmedi|saglam degil|uyumsuz|denenmis degil")
            && Regex.IsMatch(clause, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
        {
            // The label is added once, however many clauses match.
            result.Add(label);
        }
    }

}
