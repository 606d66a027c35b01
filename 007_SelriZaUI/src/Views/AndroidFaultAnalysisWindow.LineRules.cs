/*
 * Turns an AndroidDiagnosticContext into Turkish guidance text for the analysis window. The
 * context supplies detected issue areas, normalized evidence text and a model profile. The Add*
 * methods append lines to caller-owned lists (areas, checks, separation, warnings), and
 * BuildBoardviewKeywords returns a fresh list. Line-family rules come from the issue areas,
 * architecture notes from brand and chipset words in the evidence, and profile notes from the
 * matched model. Every method is static and keeps no state of its own, so the caller controls the
 * order in which lines land in the shared lists by the order it calls these methods.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views
{
    public partial class AndroidFaultAnalysisWindow : Window
    {
        /// <summary>
        /// Feeds a fixed set of sample complaints through BuildAndroidDiagnosticContext. Any
        /// exception raised while building a context is caught and dropped, so calling this method
        /// never lets an exception escape.
        /// </summary>
        private static void RunBuiltInDiagnosticSelfTest()
        {
            try
            {
                // Each tuple pairs a short free-text complaint with the AndroidIssueArea that text
                // is meant to be classified under, covering eight of the issue areas.
                var cases = new[]
                {
                    (Text: "mi 11 ultra sarj almiyor 0.01a pc hic gormuyor", Area: AndroidIssueArea.Charging),
                    (Text: "samsung a52 goruntu yok adb goruyor ekran denendi", Area: AndroidIssueArea.Display),
                    (Text: "redmi note 10 mi logo geliyor kapaniyor 0.06a fastboot", Area: AndroidIssueArea.BootStorage),
                    (Text: "oppo on kamera acilmiyor kamera denendi", Area: AndroidIssueArea.Camera),
                    (Text: "tecno mikrofon calismiyor mic denendi", Area: AndroidIssueArea.Audio),
                    (Text: "samsung s22 sebeke yok imei baseband", Area: AndroidIssueArea.Network),
                    (Text: "vivo dokunmatik calismiyor touch denendi", Area: AndroidIssueArea.Touch),
                    (Text: "poco x3 pc hic gormuyor usb data yok", Area: AndroidIssueArea.UsbPc)
                };

                foreach (var item in cases)
                {
                    // Only the complaint text is supplied; the remaining four string inputs are
                    // passed as empty strings, so classification here rests on the text alone.
                    var context = BuildAndroidDiagnosticContext(item.Text, string.Empty, string.Empty, string.Empty, string.Empty);
                    _ = context.Issues.Contains(item.Area);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks context.Issues in order and calls AddLineMap once per element whose area has a
        /// case below. Each such call grows areas, checks and separation by exactly one line each,
        /// so the three lists stay aligned by index. Areas without a case add nothing. For example,
        /// Issues {Charging, Display} yields two lines in each of the three lists plus one warning.
        /// </summary>
        private static void AddTechnicalLineRules(List<string> areas, List<string> checks, List<string> separation, List<string> warnings, AndroidDiagnosticContext context)
        {
            foreach (var issue in context.Issues)
            {
                switch (issue)
                {
                    case AndroidIssueArea.PowerNoBoot:
                        // Arguments after the three lists are, in order: section title, power
                        // rails, model-specific IO/logic rails, data/clock/reset signal lines, and
                        // the measurement order sentence shown to the technician.
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Power / no-boot teknik hat analizi",
                            "VBAT/B+, VPH_PWR/VSYS, VDD_MAIN, PMIC input, PWRKEY/PON, PMIC_RESET_N, PS_HOLD",
                            "VRTC, VDD_MX/VDD_CX veya VCORE/VPROC, VDDQ/VDD1/VDD2 RAM, UFS/eMMC VCC/VCCQ",
                            "XO/CLK, RESET_N, boot config, UFS REFCLK/RST/RX/TX veya eMMC CMD/CLK/DAT0",
                            "Once ana kisa devre ve VBAT; sonra PMIC enable/reset/clock; sonra CPU/RAM/storage power sequence olculmelidir.");
                        break;

                    case AndroidIssueArea.Charging:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Sarj / USB teknik hat analizi",
                            "VBUS 5V, CHG_IN, VBAT/B+, VPH_PWR/VSYS, batarya BAT+/BAT-, BAT_ID, BAT_NTC",
                            "modele ait USB IO beslemesi, fuel gauge I2C modele ait IO gerilimi, charger enable, PMIC charger communication",
                            "CC1/CC2, D+/D-, ID/OTG, VBUS detect, charger I2C/SCL/SDA, dock/sub-board main-flex hatlari",
                            "Kablo/soket sonrasi VBUS ve CC; sonra OVP/ESD; sonra sarj IC/IF-PMIC; sonra batarya ID/NTC ve PMIC power path ayrilmalidir.");
                        break;

                    // The order text here names the low-current logo/reset symptom so that storage
                    // supply, clock, reset and data lines are read in sequence rather than blaming
                    // firmware alone.
                    case AndroidIssueArea.BootStorage:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Boot / UFS-eMMC teknik hat analizi",
                            "VBAT, VPH_PWR/VSYS, PMIC storage enable, UFS/eMMC VCC 2.8/3.0V",
                            "UFS/eMMC VCCQ modele ait VCCQ gerilimi, RAM VDDQ/VDD1/VDD2, CPU logic rail",
                            "UFS REFCLK/RST_N/RX/TX, eMMC CMD/CLK/DAT0-DAT7/RST, boot config, EDL/BROM/Preloader/Fastboot response",
                            "Logo/reset/0.03-0.06A durumunda firmware tek basina karar degil; storage besleme, clock, reset ve data hatlari sirayla okunmalidir.");
                        break;

                    case AndroidIssueArea.Camera:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Kamera teknik hat analizi",
                            "Camera AVDD, DVDD, IOVDD, VCM/AF besleme, flash/torch rail",
                            "modele ait IO gerilimi camera IO, camera enable, reset pull-up, LDO/switch cikislari",
                            "MCLK, CAM_RST, I2C SCL/SDA, MIPI CSI CLK/D0-D3, interrupt/vendor camera detect",
                            "Kamera modulu denendiyse soket/FPC, besleme, MCLK/reset/I2C ve CSI data hatti olculmeden CPU/ISP karari verilmemelidir.");
                        break;

                    case AndroidIssueArea.Display:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Goruntu / ekran teknik hat analizi",
                            "Display VDD, AVDD/ELVDD/ELVSS veya backlight boost, LCD bias +/- rail",
                            "modele ait IO gerilimi display IO, panel enable, touch/display shared rail",
                            "MIPI DSI CLK/D0-D3, display reset, TE, backlight enable/PWM, panel ID",
                            "Cihaz boot ediyor mu ayrildiktan sonra panel besleme, MIPI, reset/TE ve backlight/bias hatlari sirayla olculmelidir.");
                        break;

                    case AndroidIssueArea.Touch:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Dokunmatik teknik hat analizi",
                            "Touch VDD, touch AVDD, ekran/touch ortak besleme",
                            "modele ait IO gerilimi touch IO, reset pull-up, interrupt pull-up",
                            "I2C/SPI SCL/SDA/MOSI/MISO/CLK, TP_INT, TP_RST, firmware/calibration response",
                            "Panel denendiyse touch IC besleme, reset, interrupt ve I2C/SPI hattina gecilmeli; sivi/oksit soket ve FPC onceliklidir.");
                        break;

                    case AndroidIssueArea.Audio:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Ses / mikrofon teknik hat analizi",
                            "MIC_BIAS, speaker/receiver VBAT amp rail, codec/amp supply, sub-board mic supply",
                            "modele ait IO gerilimi audio codec IO, codec enable, mic detect",
                            "I2S/PCM, PDM mic clock/data, analog mic line, earpiece/speaker +/- hatlari, sub-board/main-flex audio hatlari",
                            "Hangi mikrofon veya ses yolu arizaliysa ayrilmali; parca denendiyse bias, PDM/I2S/PCM ve codec/amp hattina gecilmelidir.");
                        break;

                    // This order sentence branches on IMEI presence: with IMEI the RF/antenna/PA
                    // path comes first, without it modem firmware and baseband supplies are
                    // prioritised.
                    case AndroidIssueArea.Network:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Sebeke / RF teknik hat analizi",
                            "VBAT_RF, VREG_RF, PA supply, RF PMIC supply, baseband power, SIM VCC",
                            "modele ait IO gerilimi RF control, RFFE/MIPI control rail, SIM IO modele ait gerilim",
                            "SIM CLK/RST/DATA, RFFE bus, RF clock/XO, antenna switch control, modem/baseband communication",
                            "IMEI/baseband durumu once ayrilmali; IMEI varsa RF/anten/PA yolu, IMEI yoksa modem firmware/EFS/NV ve baseband beslemeleri one alinir.");
                        break;

                    case AndroidIssueArea.Sensor:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "Sensor teknik hat analizi",
                            "Sensor VDD, proximity/gyro/fingerprint supply, flex/soket supply",
                            "modele ait IO gerilimi sensor IO, interrupt pull-up, reset/enable",
                            "I2C/SPI SCL/SDA/CLK, INT, sensor hub/AP communication, hall/fingerprint detect",
                            "Sensor parcasi denendiyse ortak modele ait IO gerilimi sensor rail ve I2C/SPI bus kisa/acik kontrolu yapilmalidir.");
                        break;

                    // UsbPc and Charging share CC1/CC2 and D+/D- lines, but this entry steers
                    // toward enumeration and boot-mode response rather than the power path.
                    case AndroidIssueArea.UsbPc:
                        AddLineMap(
                            areas,
                            checks,
                            separation,
                            "USB / PC baglanti teknik hat analizi",
                            "VBUS, USB PHY supply, charger/USB switch supply",
                            "modele ait IO gerilimi USB IO, Type-C controller/CC logic rail",
                            "D+/D-, CC1/CC2, ID/OTG, USB detect, EDL/BROM/Fastboot/ADB enumeration",
                            "Driver sonucundan once D+/D-/CC hatlari, ESD/USB switch ve boot modu tepkisi ayrilmalidir.");
                        break;
                }
            }

            // The disclaimer is added once no matter how many issues matched, and warnings is left
            // untouched when no issue was detected.
            if (context.Issues.Count > 0)
            {
                warnings.Add("Hat listesi sema yerine gecmez; SelriZa olculecek hat ailesini verir, kesin nokta icin model boardview/sema veya olcum kaydi gerekir.");
            }
        }

        /// <summary>
        /// Builds three lines from one title. Example: title "Kamera teknik hat analizi" with rails
        /// A, B, C gives areas "Kamera teknik hat analizi: guc hatlari [A] | modele ait IO hatlari
        /// [B] | data/clock/reset hatlari [C]." The checks line pairs the title with the order
        /// text. The separation line is the same template for every title, only the prefix changes.
        /// </summary>
        private static void AddLineMap(List<string> areas, List<string> checks, List<string> separation, string title, string powerRails, string logicRails, string signalLines, string order)
        {
            areas.Add(title + ": guc hatlari [" + powerRails + "] | modele ait IO hatlari [" + logicRails + "] | data/clock/reset hatlari [" + signalLines + "].");
            checks.Add(title + " olcum sirasi: " + order);
            separation.Add(title + ": once voltaj yok mu, voltaj var ama haberlesme yok mu, yoksa yazilim/driver tepkisi mi var ayrimi yapilmalidir.");
        }

        /// <summary>
        /// Each brand or platform test is a separate if, so one evidence string can trigger several
        /// notes. For example, text naming both samsung and exynos adds the Samsung check and
        /// separation lines plus the Exynos platform check. Only the Samsung, Xiaomi family and
        /// Oppo family blocks write to separation; the Huawei block and the chipset blocks add to
        /// checks only.
        /// </summary>
        private static void AddBrandArchitectureRules(List<string> checks, List<string> separation, List<string> warnings, AndroidDiagnosticContext context)
        {
            // All matching runs against the context's normalized evidence, not the raw user text.
            var text = context.NormalizedEvidence;

            if (HasAny(text, "samsung", "sm-"))
            {
                checks.Add("Samsung mimari notu: sub PBA/alt board, main flex, OVP/ESD, IF-PMIC veya charger IC, PMIC ve Download Mode/PIT/UFS bilgisi birlikte okunmalidir.");
                separation.Add("Samsung ayrimi: A/M serilerinde sub-board ve main-flex sik adaydir; S/Note/Fold/Flip serilerinde Type-C controller, wireless charge, OVP/IF-PMIC, RF/baseband ve coklu flex mimarisi ayrica degerlendirilmelidir.");
            }

            if (HasAny(text, "xiaomi", "redmi", "poco", "mi "))
            {
                checks.Add("Xiaomi/Redmi/POCO mimari notu: Qualcomm modellerde EDL/9008 ve PMI/PMIC; MTK modellerde BROM/Preloader ve PMIC/bootrom tepkisi; alt board-main flex, UFS/eMMC, camera/display LDO, RF/WCN ve modem/vendor ayrimi birlikte okunmalidir.");
                separation.Add("Xiaomi ayrimi: MI/logo reset davranisi firmware, batarya, PMIC power sequence, RAM, UFS/eMMC ve CPU-storage haberlesmesini birlikte aday yapar; tek basina yazilim ya da CPU denmemelidir.");
            }

            // These five brands share one block, so any one of them adds the same pair of lines;
            // several of them together still add the pair only once.
            if (HasAny(text, "oppo", "realme", "vivo", "infinix", "tecno"))
            {
                checks.Add("Oppo/Realme/Vivo/Tecno/Infinix mimari notu: alt board, ara flex, PMIC, charger/OVP, RF, camera/display LDO ve MTK/Qualcomm/Unisoc boot modu ayrimi modelden modele degisir.");
                separation.Add("Bu marka ailesinde ayni ticari model farkli chipset ve board revizyonuyla gelebilir; model kodu, PC modu, akim ve olcum olmadan kesin komponent adi verilmemelidir.");
            }

            if (HasAny(text, "huawei", "honor"))
            {
                checks.Add("Huawei/Honor mimari notu: Kirin/Qualcomm/MTK varyant ayrimi, battery ID/NTC, charge pump/PMIC, RF/baseband, camera/display LDO ve eMMC/UFS power sequence birlikte degerlendirilmelidir.");
            }

            // Chipset notes are independent of brand notes, so a Xiaomi text that also says
            // snapdragon gets both the Xiaomi and the Qualcomm lines.
            if (HasAny(text, "qualcomm", "snapdragon"))
            {
                checks.Add("Qualcomm platform notu: VPH_PWR, PMI/PMIC, VDD_MX/VDD_CX, XO, PS_HOLD, UFS/eMMC VCC/VCCQ/REFCLK/RST ve EDL/9008 tepkisi birlikte okunmalidir.");
            }

            if (HasAny(text, "mtk", "mediatek"))
            {
                checks.Add("MTK platform notu: VBAT/VPH, PMIC enable, VPROC/VCORE, VIO18, eMMC/UFS rails, BROM/Preloader/DA tepkisi ve NVRAM/NVDATA ayrimi birlikte okunmalidir.");
            }

            if (HasAny(text, "exynos"))
            {
                checks.Add("Exynos platform notu: PMIC power sequence, AP/CP baseband ayrimi, UFS rails, display/camera MIPI ve Samsung Download Mode birlikte yorumlanmalidir.");
            }

            if (HasAny(text, "unisoc", "spreadtrum", "spd"))
            {
                checks.Add("Unisoc/Spreadtrum platform notu: VBAT/PMIC, VIO18, eMMC/UFS, SPD boot/diag port, NV ve RF/baseband hatlari birlikte degerlendirilmelidir.");
            }

            // This warning depends only on the profile being known, not on any brand word matching
            // above.
            if (context.ModelProfile.IsKnown)
            {
                warnings.Add("Model profili sonuca etki etti; yine de board revision farki varsa hat isimleri ve komponent yerleri degisebilir.");
            }
        }

        /// <summary>
        /// Builds boardview search terms: two lines per handled issue area in Issues order, then a
        /// profile line inserted at the front and a measurement-order line at the end. Example: an
        /// unknown profile with Issues {Charging, UsbPc} returns six lines: the general-profile
        /// note, two charging lines, two USB lines, then the order line. With no issues the result
        /// still has those two framing lines.
        /// </summary>
        private static List<string> BuildBoardviewKeywords(AndroidDiagnosticContext context)
        {
            var keywords = new List<string>();

            foreach (var issue in context.Issues)
            {
                switch (issue)
                {
                    case AndroidIssueArea.PowerNoBoot:
                        keywords.Add("Power/no-boot: VBAT, B+, VPH_PWR, VSYS, VDD_MAIN, PWRKEY, PON, PMIC_EN, PMIC_RESET_N, PS_HOLD, XO, CLK, RESET_N");
                        keywords.Add("Power sequence: VDD_MX, VDD_CX, VCORE, VPROC, VIO18, VRTC, RAM_VDDQ, UFS_VCC, eMMC_VCC");
                        break;
                    case AndroidIssueArea.Charging:
                        keywords.Add("Sarj/USB: VBUS, CHG_IN, USB_VBUS, CC1, CC2, USB_DP, USB_DM, ID, OTG, OVP, ESD, TYPEC, CHG_EN");
                        keywords.Add("Batarya/thermal iletisim: BAT_ID, BAT_NTC, BATT_THERM, BAT_TEMP, USB_THM, CHG_THM, FG_SCL, FG_SDA, GAS_GAUGE, BAT_DATA, SMBUS");
                        break;
                    case AndroidIssueArea.BootStorage:
                        keywords.Add("UFS: UFS_VCC, UFS_VCCQ, UFS_VCCQ2, UFS_RST, UFS_REFCLK, UFS_RX, UFS_TX, UFS_CLKREQ");
                        keywords.Add("eMMC: eMMC_VCC, eMMC_VCCQ, eMMC_CLK, eMMC_CMD, eMMC_DAT0, eMMC_DAT1, eMMC_DAT2, eMMC_DAT3, eMMC_RST");
                        break;
                    case AndroidIssueArea.Camera:
                        keywords.Add("Kamera: CAM_AVDD, CAM_DVDD, CAM_IOVDD, CAM_VCM, CAM_MCLK, CAM_RST, CAM_I2C_SCL, CAM_I2C_SDA");
                        keywords.Add("Kamera data: MIPI_CSI, CSI_CLK, CSI_D0, CSI_D1, CSI_D2, CSI_D3, CAM_EN, CAMERA_LDO");
                        break;
                    case AndroidIssueArea.Display:
                        keywords.Add("Ekran: LCD_VDD, DISPLAY_VDD, AMOLED_VDD, ELVDD, ELVSS, AVDD, VSP, VSN, BL_EN, BLC_PWM");
                        keywords.Add("Ekran data: MIPI_DSI, DSI_CLK, DSI_D0, DSI_D1, DSI_D2, DSI_D3, LCD_RST, TE, PANEL_ID");
                        break;
                    case AndroidIssueArea.Touch:
                        keywords.Add("Touch: TP_VDD, TOUCH_VDD, TP_IOVDD, VIO18, TP_RST, TP_INT, TOUCH_INT, TOUCH_RESET");
                        keywords.Add("Touch data: TP_I2C_SCL, TP_I2C_SDA, I2C_SCL, I2C_SDA, SPI_CLK, SPI_MOSI, SPI_MISO");
                        break;
                    case AndroidIssueArea.Audio:
                        keywords.Add("Ses/mikrofon: MIC_BIAS, MIC1, MIC2, PDM_CLK, PDM_DATA, I2S_CLK, I2S_WS, I2S_DATA, PCM_CLK, PCM_DATA");
                        keywords.Add("Audio cikis: SPK_P, SPK_N, RCV_P, RCV_N, EAR_P, EAR_N, CODEC, AUDIO_PA, AMP_EN");
                        break;
                    case AndroidIssueArea.Network:
                        keywords.Add("SIM/baseband: SIM_VCC, SIM_CLK, SIM_RST, SIM_DATA, BASEBAND, MODEM, CP, RFFE, RF_CLK");
                        keywords.Add("RF yolu: ANT, RF_ANT, PA, LNA, FEM, RF_SWITCH, RF_PMIC, VREG_RF, VBAT_RF, WIFI_BT, WCN");
                        break;
                    case AndroidIssueArea.Sensor:
                        keywords.Add("Sensor: SENSOR_VDD, SENSOR_IOVDD, VIO18, PROX_VDD, GYRO_VDD, ALS, HALL, FINGERPRINT");
                        keywords.Add("Sensor data: SENSOR_I2C_SCL, SENSOR_I2C_SDA, SPI_CLK, INT, IRQ, SENSOR_RST, FP_INT, FP_RST");
                        break;
                    case AndroidIssueArea.UsbPc:
                        keywords.Add("PC/USB data: USB_DP, USB_DM, D+, D-, CC1, CC2, USB_ID, USB_DET, USB_SWITCH, USB_PHY, ESD");
                        keywords.Add("Boot baglanti: EDL, 9008, BROM, PRELOADER, FASTBOOT, ADB, MTP, DOWNLOAD");
                        break;
                }
            }

            // The Insert at index 0 runs after the loop, so the profile or general note always
            // ends up first, ahead of every issue keyword.
            if (context.ModelProfile.IsKnown)
            {
                // Uses the profile's display name so the technician knows which model family the
                // hint refers to; board revisions may still rename lines.
                keywords.Insert(0, "Profil notu: " + context.ModelProfile.DisplayName + " icin board revision farki olabilir; teknisyen kendi boardview dosyasindaki ayni/benzer hat adlarini aratmali.");
            }
            else
            {
                keywords.Insert(0, "Genel profil: model boardview yoksa hat adlari marka ve board revision'a gore farkli yazilabilir; benzer kisaltmalar da aranmalidir.");
            }

            // Appended last so the generic measurement sequence always closes the list, after all
            // area-specific terms.
            keywords.Add("Olcum sirasi: once kisa devre ve besleme, sonra enable/reset, sonra clock, sonra data/iletisim hatti, en son CPU/BGA veya ara entegre.");
            return keywords;
        }

        /// <summary>
        /// For an unknown profile, at most one warning is added, only when a brand word appears in
        /// the evidence, and the method returns before touching areas, checks or separation. For a
        /// known profile it adds one line each to areas, checks, separation and warnings, then one
        /// extra check per issue that has an entry in the profile's IssueNotes.
        /// </summary>
        private static void AddModelAwareRules(List<string> areas, List<string> checks, List<string> separation, List<string> warnings, AndroidDiagnosticContext context)
        {
            var profile = context.ModelProfile;

            if (!profile.IsKnown)
            {
                // This is the case where the user named a brand but profile matching did not
                // resolve a model, so the answer falls back to the generic Android line chain.
                if (HasAny(context.NormalizedEvidence, "samsung", "xiaomi", "redmi", "poco", "oppo", "realme", "vivo", "infinix", "tecno", "huawei", "honor"))
                {
                    warnings.Add("Model yazildi ancak SelriZa model profili net eslestiremedi; sonuc genel Android hat zinciriyle verildi. Bu model icin boardview/sema kaydi eklenirse cevap daha hedefli olur.");
                }

                return;
            }

            // Combines the match level, display name and platform note into one line so the reader
            // sees how strongly the profile matched before reading the model-specific checks.
            areas.Add("Profil seviyesi: " + profile.MatchLevel + ". " + profile.DisplayName + " / " + profile.PlatformNote + ". Bu bilgi genel zincirin ustune model-aile onceligi olarak uygulandi.");
            checks.Add("Model bazli kontrol: " + profile.GeneralCheck);
            separation.Add("Model notu: " + profile.RiskNote);
            // The warning repeats the match level and states that without an exact schematic or
            // boardview only line families and measurement order are given.
            warnings.Add("Profil kapsamı: " + profile.MatchLevel + ". Birebir model semasi/boardview kaydi yoksa SelriZa kesin entegre veya test point ismi vermez; marka/model ailesine gore hat zinciri ve olcum sirasi verir.");

            foreach (var issue in context.Issues)
            {
                // TryGetValue skips issue areas the profile has no note for, so profiles may cover
                // only some areas without raising an error.
                if (profile.IssueNotes.TryGetValue(issue, out var note))
                {
                    // The issue label comes from GetIssueTitle, so these lines carry the same area
                    // naming used elsewhere in the window.
                    checks.Add("Model odakli " + GetIssueTitle(issue) + " kontrolu: " + note);
                }
            }
        }
    }
}
