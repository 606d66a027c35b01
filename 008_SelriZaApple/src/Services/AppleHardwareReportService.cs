/*
 * Turns one AppleHardwareAnalysisReport into two outputs: a short customer report and a detailed
 * technical report, each holding structured lists plus a plain-text rendering. Both public
 * builders use empty model objects in place of a null DeviceInfo or PreAnalysis. Both reduce the
 * overall status to one of four labels through NormalizeStatusText, and both draw on the same
 * BuildServiceRecommendations list. Every list entry goes through AddUnique, which drops blank
 * values and case-insensitive duplicates, so the order of insertion decides which wording
 * survives. The plain-text report is built last because it reads the finished lists back from the
 * result object.
 */
using System.Text;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Holds no instance state; apart from the public builders every helper is static, so each result
/// depends only on the report passed in.
/// </summary>
public class AppleHardwareReportService
{
    /// <summary>
    /// Added as the last recommended check in both reports and also printed in both plain-text
    /// footers.
    /// </summary>
    private const string PartsHistoryNote = "iOS 15.2+ cihazlarda Ayarlar > Genel > Hakkinda > Parts and Service History bolumu ayrica kontrol edilmelidir.";
    /// <summary>
    /// Used only by the customer report; the technical plain text prints its own inline note
    /// instead.
    /// </summary>
    private const string Disclaimer = "Bu rapor Apple resmi diagnostic testi degildir. Cihazdan okunabilen bilgiler, panic/crash kayitlari ve servis on analiz kurallarina gore hazirlanmistir. Kesin parca karari icin fiziksel servis kontrolu ve gerekirse Apple Diagnostics gerekir.";

    /// <summary>
    /// Fills the customer result in a fixed order: header fields, findings, warnings, then checks.
    /// The plain text is rendered only after these lists are complete.
    /// </summary>
    public AppleCustomerReportResult BuildCustomerReport(AppleHardwareAnalysisReport report)
    {
        // Prefers the pre-analysis status over the report-level one; see NormalizeOverallStatus.
        var overallStatus = NormalizeOverallStatus(report);
        // Substituting empty objects lets the rest of the method read these two without null
        // checks.
        var deviceInfo = report.DeviceInfo ?? new AppleDeviceInfoResult();
        var preAnalysis = report.PreAnalysis ?? new AppleHardwarePreAnalysisResult();
        // Computed once here; only its first five entries reach the customer checks below.
        var recommendations = BuildServiceRecommendations(report);

        var result = new AppleCustomerReportResult
        {
            ReportId = report.ReportId,
            CreatedAt = report.CreatedAt,
            DeviceTitle = BuildDeviceTitle(deviceInfo),
            OverallStatus = overallStatus,
            ShortSummary = BuildCustomerSummary(report, overallStatus),
            Disclaimer = Disclaimer
        };

        // Chooses the wording from HasReadableDevice, which depends only on the UDID being present
        // and not "Unknown".
        result.MainFindings.Add($"Cihazin temel bilgileri {(HasReadableDevice(deviceInfo) ? "okunmustur" : "sinirli okunmustur")}.");
        // Exact, case-sensitive comparison with the literal "Kisitli / Okunamadi"; any other
        // battery status picks the second wording.
        result.MainFindings.Add($"Batarya verileri {(preAnalysis.Battery.Status == "Kisitli / Okunamadi" ? "okunabildigi kadariyla" : "okunabilen verilerle")} degerlendirilmistir.");
        result.MainFindings.Add("Sebeke/baseband tarafinda okunabilen bilgilere gore on degerlendirme yapilmistir.");
        result.MainFindings.Add("Face ID / kamera / Touch ID icin kesin test yapilmamis, log ve panic kayitlarina gore on analiz yapilmistir.");
        // A missing live test gives a null status, which NormalizeStatusText turns into "Kisitli".
        result.MainFindings.Add($"Face ID canli test sonucu: {FirstNonEmpty(NormalizeStatusText(report.FaceIdLiveTest?.Status), "Veri yakalanamadi")}.");

        // ConvertStatusToFriendlyWarning returns empty for a blank status or one that normalizes
        // to "Normal", and AddIfMeaningful drops that, so only non-normal areas produce a warning.
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Batarya", preAnalysis.Battery.Status, preAnalysis.Battery.Summary));
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Disk / NAND", preAnalysis.Storage.Status, preAnalysis.Storage.Summary));
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Baglanti / Baseband", preAnalysis.Connectivity.Status, preAnalysis.Connectivity.Summary));
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Panic / Crash", preAnalysis.PanicHardwareLink.Status, preAnalysis.PanicHardwareLink.Summary));
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Biometric / Kamera", preAnalysis.BiometricCamera.BiometricOverallStatus, preAnalysis.BiometricCamera.Summary));
        AddIfMeaningful(result.CustomerFriendlyWarnings, ConvertStatusToFriendlyWarning("Face ID Canli Test", report.FaceIdLiveTest?.Status, report.FaceIdLiveTest?.Summary));

        // Capped at five, so with seven online items only the first five appear; they are inserted
        // before the recommendations and win any duplicate.
        foreach (var item in report.OnlineRequiredItems.Take(5))
        {
            AddUnique(result.RecommendedChecks, $"{item}: Online Query gerekli");
        }

        // Also capped at five; the technical report keeps every recommendation.
        foreach (var recommendation in recommendations.Take(5))
        {
            AddUnique(result.RecommendedChecks, recommendation);
        }

        // Added last so it ends the list, unless the same text was already present.
        AddUnique(result.RecommendedChecks, PartsHistoryNote);
        // Must run after all lists are filled, because the renderer reads them from the result.
        result.PlainTextReport = BuildCustomerPlainTextReport(result, deviceInfo);
        return result;
    }

    /// <summary>
    /// Builds per-area text sections, merges evidence, and orders recommendations ahead of
    /// online-verification notes. An empty rawJsonPath leaves out the JSON block at the end of the
    /// plain text.
    /// </summary>
    public AppleTechnicalReportResult BuildTechnicalReport(AppleHardwareAnalysisReport report, string rawJsonPath = "")
    {
        var overallStatus = NormalizeOverallStatus(report);
        var deviceInfo = report.DeviceInfo ?? new AppleDeviceInfoResult();
        var preAnalysis = report.PreAnalysis ?? new AppleHardwarePreAnalysisResult();
        var recommendations = BuildServiceRecommendations(report);

        var result = new AppleTechnicalReportResult
        {
            ReportId = report.ReportId,
            CreatedAt = report.CreatedAt,
            DeviceTitle = BuildDeviceTitle(deviceInfo),
            OverallStatus = overallStatus,
            TechnicalSummary = FirstNonEmpty(report.Summary, "Apple donanim on analizi tamamlandi."),
            DeviceInfoSection = BuildDeviceInfoSection(deviceInfo, report.ModelLookup),
            BatterySection = BuildBatterySection(preAnalysis.Battery),
            StorageSection = BuildStorageSection(preAnalysis.Storage, report.NandDetails),
            ConnectivitySection = BuildConnectivitySection(preAnalysis.Connectivity),
            CrashPanicSection = BuildCrashPanicSection(preAnalysis.CrashPanicCollection, preAnalysis.PanicHardwareLink),
            BiometricCameraSection = BuildBiometricCameraSection(preAnalysis.BiometricCamera, report.FaceIdLiveTest ?? new AppleFaceIdLiveTestResult()),
            RawJsonPath = rawJsonPath
        };

        // Evidence is merged in the order panic link, biometric, live test; a line repeated with
        // different casing keeps its first form.
        foreach (var evidence in preAnalysis.PanicHardwareLink.EvidenceLines)
        {
            AddUnique(result.EvidenceLines, evidence);
        }

        foreach (var evidence in preAnalysis.BiometricCamera.EvidenceLines)
        {
            AddUnique(result.EvidenceLines, evidence);
        }

        // The empty collection expression lets a missing live test skip this loop.
        foreach (var evidence in report.FaceIdLiveTest?.EvidenceLines ?? [])
        {
            AddUnique(result.EvidenceLines, evidence);
        }

        // Unlike the customer report, every recommendation is kept, with no cap.
        foreach (var recommendation in recommendations)
        {
            AddUnique(result.ServiceRecommendations, recommendation);
        }

        // Online-verification notes follow the recommendations, so the hardware items lead the
        // priority list.
        foreach (var required in report.OnlineRequiredItems)
        {
            AddUnique(result.ServiceRecommendations, $"{required}: online dogrulama ayrica gerekebilir.");
        }

        AddUnique(result.ServiceRecommendations, PartsHistoryNote);
        result.PlainTextReport = BuildTechnicalPlainTextReport(result, report);
        return result;
    }

    /// <summary>
    /// Each rule is checked on its own and in a fixed order, so the list order is the priority
    /// order shown to the technician. Most rules compare raw status strings exactly, not the
    /// normalized form, so a status spelled differently will not trigger them.
    /// </summary>
    public List<string> BuildServiceRecommendations(AppleHardwareAnalysisReport report)
    {
        var recommendations = new List<string>();
        var preAnalysis = report.PreAnalysis ?? new AppleHardwarePreAnalysisResult();

        // Any one of the three Face ID or TrueDepth signals is enough; the live-test check is
        // null-safe.
        if (preAnalysis.BiometricCamera.FaceIdStatus == "Sorun Suphesi" ||
            preAnalysis.BiometricCamera.TrueDepthStatus == "Sorun Suphesi" ||
            (report.FaceIdLiveTest?.Status == "Sorun Suphesi"))
        {
            AddUnique(recommendations, "TrueDepth kamera, dot projector, flood illuminator ve on kamera hatti kontrol edilmeli.");
        }

        if (preAnalysis.BiometricCamera.TouchIdStatus == "Sorun Suphesi" || preAnalysis.BiometricCamera.TouchIdStatus == "Kontrol Gerek")
        {
            AddUnique(recommendations, "Touch ID flex, home button/sensor ve SEP/BiometricKit loglari kontrol edilmeli.");
        }

        if (preAnalysis.Connectivity.BasebandStatus == "Sorun Suphesi" || preAnalysis.Connectivity.ImeiStatus == "Kontrol Gerek")
        {
            AddUnique(recommendations, "IMEI/Baseband, modem firmware, baseband hatti ve anakart tarafi servis kontrolune alinmali.");
        }

        // ContainsText is case-insensitive, so a summary that mentions "Storage" or "nand" also
        // triggers this rule even when the status is normal.
        if (preAnalysis.Storage.Status == "Sorun Suphesi" || ContainsText(preAnalysis.Storage.Summary, "NAND") || ContainsText(preAnalysis.Storage.Summary, "storage"))
        {
            AddUnique(recommendations, "Panic loglarda ANS/NAND/storage izleri fiziksel servis kontroluyle dogrulanmali.");
        }

        if (preAnalysis.Battery.Status == "Sorun Suphesi" || preAnalysis.Battery.Status == "Kontrol Gerek")
        {
            AddUnique(recommendations, "Batarya saglik ve cycle durumuna gore degisim ihtiyaci degerlendirilmeli.");
        }

        // Fires for any value other than exactly "Normal", including null or empty Wi-Fi or
        // Bluetooth status.
        if (preAnalysis.Connectivity.WifiStatus != "Normal" || preAnalysis.Connectivity.BluetoothStatus != "Normal")
        {
            AddUnique(recommendations, "Wi-Fi/Bluetooth bilgileri eksik veya kisitli ise ek donanim testi ve panic/crash loglariyla birlikte degerlendirme yapilmali.");
        }

        if (preAnalysis.PanicHardwareLink.Status == "Sorun Suphesi" || preAnalysis.PanicHardwareLink.Status == "Kontrol Gerek")
        {
            AddUnique(recommendations, "Panic/crash eslesmeleri servis onceligini belirlemek icin fiziksel testlerle birlikte ele alinmali.");
        }

        // The null-conditional inside IsNullOrWhiteSpace means the second operand runs only when
        // FaceIdLiveTest is non-null.
        if (!string.IsNullOrWhiteSpace(report.FaceIdLiveTest?.Summary) && report.FaceIdLiveTest.Status != "Normal")
        {
            AddUnique(recommendations, "Face ID canli testte yakalanan evidence satirlari teknik servis tarafinda ayrica incelenmeli.");
        }

        // The generic closing note is added only when no other rule fired and the device info has
        // no error. A device with an error gets the note at the next step instead.
        if (string.IsNullOrWhiteSpace(report.DeviceInfo?.ErrorMessage) && recommendations.Count == 0)
        {
            AddUnique(recommendations, "Okunabilen verilerde belirgin bir hata izi gorunmese de cihaz fiziksel servis kontroluyle tamamlanmalidir.");
        }

        if (!string.IsNullOrWhiteSpace(report.DeviceInfo?.ErrorMessage))
        {
            AddUnique(recommendations, "Cihaz bilgisi kisitli okunabildi; baglanti, trust ve arac durumu tekrar dogrulanmalidir.");
        }

        return recommendations;
    }

    /// <summary>
    /// An error message takes priority over the status. Its substrings are checked
    /// case-insensitively, and the first match decides the sentence.
    /// </summary>
    private static string BuildCustomerSummary(AppleHardwareAnalysisReport report, string normalizedStatus)
    {
        if (!string.IsNullOrWhiteSpace(report.DeviceInfo?.ErrorMessage))
        {
            if (report.DeviceInfo.ErrorMessage.Contains("Eksik araclar", StringComparison.OrdinalIgnoreCase)
                || report.DeviceInfo.ErrorMessage.Contains("bagimliligi eksik", StringComparison.OrdinalIgnoreCase))
            {
                return "Analiz yapilamadi. Apple okuma araclari hazir degil.";
            }

            if (report.DeviceInfo.ErrorMessage.Contains("guven", StringComparison.OrdinalIgnoreCase))
            {
                return "Analiz yapilamadi. Cihazda bu bilgisayara guven izni verilmelidir.";
            }

            return "Cihaz veri dondurmedi veya iOS kisiti nedeniyle okuma sinirli kaldi.";
        }

        // Matches the four labels NormalizeStatusText produces; "Kisitli" falls through to the
        // default sentence.
        return normalizedStatus switch
        {
            "Sorun Suphesi" => "Okunan verilere gore servis kontrolu gerektiren belirgin supheler vardir.",
            "Kontrol Gerek" => "Okunan verilere gore ek servis kontrolu gerektiren alanlar vardir.",
            "Normal" => "Okunan verilere gore belirgin bir hata izi gorulmemistir.",
            _ => "Cihaz veri dondurmedi veya iOS kisiti nedeniyle on degerlendirme sinirli kalmistir."
        };
    }

    /// <summary>
    /// Writes the sections in a fixed order. An empty warnings or checks list prints a single
    /// placeholder line, and Trim removes the final newline.
    /// </summary>
    private static string BuildCustomerPlainTextReport(AppleCustomerReportResult report, AppleDeviceInfoResult deviceInfo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("SELRIZA APPLE DONANIM ON ANALIZ RAPORU");
        sb.AppendLine();
        sb.AppendLine("Genel Durum:");
        sb.AppendLine(report.OverallStatus);
        sb.AppendLine();
        sb.AppendLine("Cihaz:");
        sb.AppendLine(report.DeviceTitle);
        sb.AppendLine("iOS:");
        sb.AppendLine(FirstNonEmpty(deviceInfo.ProductVersion, "Unknown"));
        sb.AppendLine("Seri No:");
        sb.AppendLine(FirstNonEmpty(deviceInfo.SerialNumber, "Unknown"));
        sb.AppendLine();
        sb.AppendLine("Ozet:");
        sb.AppendLine(report.ShortSummary);
        sb.AppendLine();
        // Every entry of MainFindings is listed under this heading, whatever its content.
        sb.AppendLine("Basarili / Normal Gorunen Alanlar:");
        foreach (var finding in report.MainFindings)
        {
            sb.AppendLine($"- {finding}");
        }

        sb.AppendLine();
        sb.AppendLine("Kontrol Gerektiren Alanlar:");
        if (report.CustomerFriendlyWarnings.Count == 0)
        {
            sb.AppendLine("- Belirgin ek uyari gorunmuyor.");
        }
        else
        {
            foreach (var warning in report.CustomerFriendlyWarnings)
            {
                sb.AppendLine($"- {warning}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Servis Onerisi:");
        if (report.RecommendedChecks.Count == 0)
        {
            sb.AppendLine("- Ek servis notu bulunmuyor.");
        }
        else
        {
            foreach (var recommendation in report.RecommendedChecks)
            {
                sb.AppendLine($"- {recommendation}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("Not:");
        sb.AppendLine(report.Disclaimer);
        sb.AppendLine(PartsHistoryNote);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Writes numbered sections 1 to 11. Sections 7 and 10 are built here from the source report,
    /// while the rest come from strings already stored on the result.
    /// </summary>
    private static string BuildTechnicalPlainTextReport(AppleTechnicalReportResult result, AppleHardwareAnalysisReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("SELRIZA APPLE TEKNIK SERVIS ON ANALIZ RAPORU");
        sb.AppendLine();
        sb.AppendLine("Genel Durum:");
        sb.AppendLine(result.OverallStatus);
        sb.AppendLine();
        sb.AppendLine("1. Cihaz Bilgisi");
        sb.AppendLine(result.DeviceInfoSection);
        sb.AppendLine();
        sb.AppendLine("2. Batarya / Sarj");
        sb.AppendLine(result.BatterySection);
        sb.AppendLine();
        sb.AppendLine("3. Disk / NAND");
        sb.AppendLine(result.StorageSection);
        sb.AppendLine();
        sb.AppendLine("4. Baseband / IMEI / Connectivity");
        sb.AppendLine(result.ConnectivitySection);
        sb.AppendLine();
        sb.AppendLine("5. Panic / Crash");
        sb.AppendLine(result.CrashPanicSection);
        sb.AppendLine();
        sb.AppendLine("6. Face ID / TrueDepth / Canli Test");
        sb.AppendLine(result.BiometricCameraSection);
        sb.AppendLine();
        sb.AppendLine("7. Verification Report");
        sb.AppendLine(BuildVerificationSection(report.VerificationItems, report.OnlineRequiredItems));
        sb.AppendLine();
        sb.AppendLine("8. Servis Oncelik Sirasi");
        // No placeholder is needed here, because BuildTechnicalReport always adds PartsHistoryNote
        // to this list.
        foreach (var recommendation in result.ServiceRecommendations)
        {
            sb.AppendLine($"- {recommendation}");
        }

        sb.AppendLine();
        sb.AppendLine("9. Evidence / Kanit Satirlari");
        if (result.EvidenceLines.Count == 0)
        {
            sb.AppendLine("- Evidence bulunamadi veya veri kisitli.");
        }
        else
        {
            foreach (var evidence in result.EvidenceLines)
            {
                sb.AppendLine($"- {evidence}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("10. Raw Command Ozeti");
        sb.AppendLine(BuildRawCommandSection(report.DiagnosticsData));
        sb.AppendLine();
        sb.AppendLine("11. Not");
        sb.AppendLine("Bu rapor kesin Apple AST/Diagnostic sonucu degildir. Okunabilen veriler ve log/panic isaretleri uzerinden servis on degerlendirmesidir.");
        sb.AppendLine(PartsHistoryNote);
        // The JSON block appears only when a path was passed to BuildTechnicalReport.
        if (!string.IsNullOrWhiteSpace(result.RawJsonPath))
        {
            sb.AppendLine();
            sb.AppendLine("JSON:");
            sb.AppendLine(result.RawJsonPath);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Each line falls back to "Unknown" when the field is blank; the CPU line prefers the lookup
    /// name, then the reported architecture.
    /// </summary>
    private static string BuildDeviceInfoSection(AppleDeviceInfoResult deviceInfo, AppleModelLookupResult modelLookup)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"- Model: {FirstNonEmpty(deviceInfo.DeviceName, "Unknown")}");
        sb.AppendLine($"- ProductType: {FirstNonEmpty(deviceInfo.ProductType, "Unknown")}");
        sb.AppendLine($"- Marketing Name: {FirstNonEmpty(modelLookup.MarketingName, "Referans yok")}");
        sb.AppendLine($"- CPU: {FirstNonEmpty(modelLookup.CpuName, deviceInfo.CpuArchitecture, "Unknown")}");
        sb.AppendLine($"- iOS: {FirstNonEmpty(deviceInfo.ProductVersion, "Unknown")}");
        sb.AppendLine($"- Build: {FirstNonEmpty(deviceInfo.BuildVersion, "Unknown")}");
        sb.AppendLine($"- Serial: {FirstNonEmpty(deviceInfo.SerialNumber, "Unknown")}");
        sb.AppendLine($"- UDID: {FirstNonEmpty(deviceInfo.UniqueDeviceId, "Unknown")}");
        sb.AppendLine($"- ECID: {FirstNonEmpty(deviceInfo.Ecid, "Unknown")}");
        sb.AppendLine($"- IMEI: {FirstNonEmpty(deviceInfo.Imei, "Unknown")}");
        sb.AppendLine($"- Baseband: {FirstNonEmpty(deviceInfo.BasebandVersion, "Unknown")}");
        sb.AppendLine($"- Wi-Fi MAC: {FirstNonEmpty(deviceInfo.WifiAddress, "Unknown")}");
        sb.AppendLine($"- Bluetooth MAC: {FirstNonEmpty(deviceInfo.BluetoothAddress, "Unknown")}");
        sb.AppendLine($"- Activation: {FirstNonEmpty(deviceInfo.ActivationState, "Unknown")}");
        return sb.ToString().Trim();
    }

    private static string BuildBatterySection(AppleBatteryAnalysisResult battery)
    {
        var sb = new StringBuilder();
        // Shown with a leading percent sign and up to two decimals, e.g. 87.456 gives "%87.46".
        sb.AppendLine($"- Health: {(battery.HealthPercent.HasValue ? $"%{battery.HealthPercent:0.##}" : "Kisitli / Okunamadi")}");
        sb.AppendLine($"- Charge Percent: {FormatNumber(battery.ChargePercent)}");
        sb.AppendLine($"- Cycle: {FormatNumber(battery.CycleCount)}");
        // Full charge falls back to AppleRawMaxCapacity when FullChargeCapacity is missing.
        sb.AppendLine($"- Actual / Design / Full Charge: {FormatNumber(battery.ActualCapacity)} / {FormatNumber(battery.DesignCapacity)} / {FormatNumber(battery.FullChargeCapacity, battery.AppleRawMaxCapacity)}");
        sb.AppendLine($"- Serial: {FirstNonEmpty(battery.BatterySerialNumber, "Okunamadi")}");
        // Prefers the textual charge mode; otherwise IsCharging is shown as "Evet" or "Hayir".
        sb.AppendLine($"- Charging: {FirstNonEmpty(battery.ChargeMode, FormatBool(battery.IsCharging))} / External: {FormatBool(battery.ExternalConnected)}");
        sb.AppendLine($"- Temperature / Voltage / Boot / Amperage: {FormatNumber(battery.Temperature)} C / {FormatNumber(battery.Voltage)} V / {FormatNumber(battery.BootVoltage)} V / {FormatNumber(battery.InstantAmperage)} mA");
        sb.AppendLine($"- Yorum: {FirstNonEmpty(battery.Summary, battery.Status, "Kisitli / Okunamadi")}");
        return sb.ToString().Trim();
    }

    private static string BuildStorageSection(AppleStorageAnalysisResult storage, AppleNandDetailsResult nandDetails)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"- Total: {FormatBytes(storage.TotalDiskCapacity)}");
        sb.AppendLine($"- Available: {FormatBytes(storage.AvailableDiskCapacity)}");
        sb.AppendLine($"- Used: {FormatBytes(storage.UsedDiskCapacity)}");
        sb.AppendLine($"- Used Percent: {(storage.UsedPercent.HasValue ? $"%{storage.UsedPercent:0.##}" : "Okunamadi")}");
        sb.AppendLine($"- Hard Disk Type: {FirstNonEmpty(nandDetails.HardDiskType, "Okunamadi")}");
        sb.AppendLine($"- Vendor / NAND: {FirstNonEmpty(nandDetails.VendorName, "-")} / {FirstNonEmpty(nandDetails.NandMarketingName, "-")}");
        sb.AppendLine($"- Firmware / Serial: {FirstNonEmpty(nandDetails.FirmwareVersion, "-")} / {FirstNonEmpty(nandDetails.SerialNumber, "-")}");
        // An empty Warnings list joins to an empty string, which FirstNonEmpty skips, so the
        // placeholder is shown.
        sb.AppendLine($"- NAND/storage on uyari: {FirstNonEmpty(storage.NandWarningLevel, string.Join(" | ", storage.Warnings), "Kisitli / Okunamadi")}");
        sb.AppendLine($"- Yorum: {FirstNonEmpty(storage.Summary, storage.Status, "Kisitli / Okunamadi")}");
        return sb.ToString().Trim();
    }

    private static string BuildConnectivitySection(AppleConnectivityAnalysisResult connectivity)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"- IMEI: {FirstNonEmpty(connectivity.Imei, "Unknown")}");
        sb.AppendLine($"- MEID: {FirstNonEmpty(connectivity.Meid, "Unknown")}");
        sb.AppendLine($"- Baseband: {FirstNonEmpty(connectivity.BasebandVersion, "Unknown")} ({FirstNonEmpty(connectivity.BasebandStatus, "-")})");
        sb.AppendLine($"- Activation: {FirstNonEmpty(connectivity.ActivationState, "Unknown")} ({FirstNonEmpty(connectivity.ActivationStatus, "-")})");
        sb.AppendLine($"- Wi-Fi: {FirstNonEmpty(connectivity.WifiAddress, "Unknown")} ({FirstNonEmpty(connectivity.WifiStatus, "-")})");
        sb.AppendLine($"- Bluetooth: {FirstNonEmpty(connectivity.BluetoothAddress, "Unknown")} ({FirstNonEmpty(connectivity.BluetoothStatus, "-")})");
        sb.AppendLine($"- Yorum: {FirstNonEmpty(connectivity.Summary, connectivity.Status, "Kisitli / Okunamadi")}");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Counts come from the collection, while category, confidence and matched areas come from the
    /// panic link result.
    /// </summary>
    private static string BuildCrashPanicSection(AppleCrashPanicCollectionResult collection, ApplePanicHardwareLinkResult link)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"- Panic log sayisi: {collection.PanicLogCount}");
        sb.AppendLine($"- Crash log sayisi: {collection.CrashLogCount}");
        sb.AppendLine($"- Son panic kategori: {FirstNonEmpty(link.PanicCategory, "-")}");
        sb.AppendLine($"- Confidence: {link.PanicConfidence}");
        sb.AppendLine($"- Matched hardware areas: {(link.MatchedHardwareAreas.Count == 0 ? "-" : string.Join(", ", link.MatchedHardwareAreas))}");
        // The comment line prefers the link summary, then the collection error, then the
        // collection status.
        sb.AppendLine($"- Yorum: {FirstNonEmpty(link.Summary, collection.ErrorMessage, collection.Status)}");
        return sb.ToString().Trim();
    }

    private static string BuildBiometricCameraSection(AppleBiometricCameraAnalysisResult biometric, AppleFaceIdLiveTestResult liveTest)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"- Face ID: {FirstNonEmpty(biometric.FaceIdStatus, "-")}");
        sb.AppendLine($"- TrueDepth: {FirstNonEmpty(biometric.TrueDepthStatus, "-")}");
        sb.AppendLine($"- Touch ID: {FirstNonEmpty(biometric.TouchIdStatus, "-")}");
        sb.AppendLine($"- On kamera: {FirstNonEmpty(biometric.FrontCameraStatus, "-")}");
        sb.AppendLine($"- Arka kamera: {FirstNonEmpty(biometric.RearCameraStatus, "-")}");
        sb.AppendLine($"- Canli test: {FirstNonEmpty(liveTest.Status, "Veri yakalanamadi")}");
        sb.AppendLine($"- Infrared Camera: {FirstNonEmpty(liveTest.InfraredCameraStatus, "Veri yakalanamadi")} / {FirstNonEmpty(liveTest.InfraredCameraSerial, "-")}");
        sb.AppendLine($"- Dot Matrix: {FirstNonEmpty(liveTest.InfraredDotMatrixStatus, "Veri yakalanamadi")} / {FirstNonEmpty(liveTest.InfraredDotMatrixSerial, "-")}");
        sb.AppendLine($"- Distance Sensor: {FirstNonEmpty(liveTest.DistanceSensorStatus, "Veri yakalanamadi")} / {FirstNonEmpty(liveTest.DistanceSensorSerial, "-")}");
        sb.AppendLine($"- Wi-Fi / Bluetooth: {FirstNonEmpty(liveTest.WifiStatus, "Veri yakalanamadi")} / {FirstNonEmpty(liveTest.BluetoothStatus, "Veri yakalanamadi")}");
        // Merges both evidence lists, removes case-insensitive duplicates and keeps eight: five
        // biometric and five live lines with one shared give nine distinct lines, and eight are
        // printed.
        sb.AppendLine($"- Evidence: {(biometric.EvidenceLines.Count == 0 && liveTest.EvidenceLines.Count == 0 ? "-" : string.Join(" | ", biometric.EvidenceLines.Concat(liveTest.EvidenceLines).Distinct(StringComparer.OrdinalIgnoreCase).Take(8)))}");

        // The live-test summary is preferred over the static biometric summary and error.
        sb.AppendLine($"- Yorum: {FirstNonEmpty(liveTest.Summary, biometric.Summary, biometric.ErrorMessage, "-")}");
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Lists at most 18 items. With no items it returns the placeholder alone, so online-required
    /// fields are not printed in that case.
    /// </summary>
    private static string BuildVerificationSection(List<AppleVerificationItemResult> items, List<string> onlineRequiredItems)
    {
        if (items.Count == 0)
        {
            return "- Verification item uretilmedi.";
        }

        var sb = new StringBuilder();
        foreach (var item in items.Take(18))
        {
            sb.AppendLine($"- {item.TestItem}: {item.ReadValue} | Sonuc: {item.Result} | Kaynak: {item.Source}");
        }

        if (onlineRequiredItems.Count > 0)
        {
            sb.AppendLine($"- Online Query gerekli alanlar: {string.Join(", ", onlineRequiredItems)}");
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Handles both a null diagnostics object and a null or empty command list, and prints at most
    /// 15 commands.
    /// </summary>
    private static string BuildRawCommandSection(AppleDiagnosticsRawResult diagnosticsData)
    {
        if (diagnosticsData?.RawCommands == null || diagnosticsData.RawCommands.Count == 0)
        {
            return "- Raw command ozeti yok.";
        }

        var sb = new StringBuilder();
        foreach (var command in diagnosticsData.RawCommands.Take(15))
        {
            sb.AppendLine($"- {command.Command}: {command.Status} (Exit {command.ExitCode}, {command.DurationMs} ms)");
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Example: a blank DeviceName with a blank ProductType and ModelNumber "M1" gives "Apple cihaz
    /// / M1".
    /// </summary>
    private static string BuildDeviceTitle(AppleDeviceInfoResult deviceInfo)
    {
        var name = FirstNonEmpty(deviceInfo.DeviceName, "Apple cihaz");
        var model = FirstNonEmpty(deviceInfo.ProductType, deviceInfo.ModelNumber, "Unknown");
        return $"{name} / {model}";
    }

    /// <summary>
    /// A blank pre-analysis status falls back to the report-level status; both paths go through
    /// NormalizeStatusText.
    /// </summary>
    private static string NormalizeOverallStatus(AppleHardwareAnalysisReport report)
    {
        var source = report.PreAnalysis?.OverallStatus;
        if (!string.IsNullOrWhiteSpace(source))
        {
            return NormalizeStatusText(source);
        }

        return NormalizeStatusText(report.OverallStatus);
    }

    /// <summary>
    /// Maps any text to one of "Sorun Suphesi", "Kontrol Gerek", "Normal" or "Kisitli", and never
    /// returns empty. Checks run in order, so text containing both "Sorun" and "Kontrol" becomes
    /// "Sorun Suphesi", and "Kontrol Gerekli" becomes "Kontrol Gerek".
    /// </summary>
    private static string NormalizeStatusText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Kisitli";
        }

        // Replaces one fixed literal with "Suphesi" using an ordinal match before the keyword
        // checks.
        value = value.Replace("Å\u009EÃ¼phesi", "Suphesi", StringComparison.Ordinal);
        if (value.Contains("Sorun", StringComparison.OrdinalIgnoreCase))
        {
            return "Sorun Suphesi";
        }

        if (value.Contains("Kontrol", StringComparison.OrdinalIgnoreCase))
        {
            return "Kontrol Gerek";
        }

        if (value.Contains("Normal", StringComparison.OrdinalIgnoreCase))
        {
            return "Normal";
        }

        if (value.Contains("Okuma Basarili", StringComparison.OrdinalIgnoreCase))
        {
            return "Normal";
        }

        return "Kisitli";
    }

    /// <summary>
    /// Returns empty for a blank status or one that normalizes to "Normal". Otherwise the summary
    /// is preferred, so ("Batarya", "Kontrol Gerek", null) gives "Batarya: Kontrol Gerek".
    /// </summary>
    private static string ConvertStatusToFriendlyWarning(string title, string? status, string? summary)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return string.Empty;
        }

        if (NormalizeStatusText(status).Equals("Normal", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return $"{title}: {FirstNonEmpty(summary, NormalizeStatusText(status), "Veri kisitli.")}";
    }

    /// <summary>
    /// Counts the device as readable only when the UDID is present and not the literal "Unknown",
    /// in any casing.
    /// </summary>
    private static bool HasReadableDevice(AppleDeviceInfoResult deviceInfo)
    {
        return !string.IsNullOrWhiteSpace(deviceInfo.UniqueDeviceId)
               && !string.Equals(deviceInfo.UniqueDeviceId, "Unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive substring test that is false for a null or blank source.
    /// </summary>
    private static bool ContainsText(string? source, string value)
    {
        return !string.IsNullOrWhiteSpace(source) && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Skips blank values and keeps only the first casing of a duplicate, so an earlier entry wins
    /// over a later one.
    /// </summary>
    private static void AddUnique(List<string> target, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!target.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Filters blanks and then delegates to AddUnique, so warnings get the same case-insensitive
    /// de-duplication.
    /// </summary>
    private static void AddIfMeaningful(List<string> target, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            AddUnique(target, value);
        }
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or empty when none is found: (" ", " A ", "B")
    /// gives "A".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses the "0.##" format, so 3.14159 gives "3.14" and 4.0 gives "4"; the fallback is used only
    /// when the value is missing.
    /// </summary>
    private static string FormatNumber(double? value, double? fallback = null)
    {
        if (value.HasValue)
        {
            return value.Value.ToString("0.##");
        }

        if (fallback.HasValue)
        {
            return fallback.Value.ToString("0.##");
        }

        return "Kisitli / Okunamadi";
    }

    /// <summary>
    /// Prints the whole number as is, or the placeholder when the value is missing.
    /// </summary>
    private static string FormatNumber(int? value)
    {
        return value?.ToString() ?? "Kisitli / Okunamadi";
    }

    /// <summary>
    /// A missing value gets the placeholder rather than "Hayir", so an unknown state is not shown
    /// as false.
    /// </summary>
    private static string FormatBool(bool? value)
    {
        if (!value.HasValue)
        {
            return "Kisitli / Okunamadi";
        }

        return value.Value ? "Evet" : "Hayir";
    }

    /// <summary>
    /// Zero or negative sizes are treated as unreadable. Otherwise the value is divided by 1024
    /// until it is below 1024 or reaches TB: 1536 gives "1.5 KB", and 128000000000 gives "119.21
    /// GB".
    /// </summary>
    private static string FormatBytes(long? bytes)
    {
        if (!bytes.HasValue || bytes <= 0)
        {
            return "Kisitli / Okunamadi";
        }

        double value = bytes.Value;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var unitIndex = 0;

        while (value >= 1024d && unitIndex < units.Length - 1)
        {
            value /= 1024d;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }
}
