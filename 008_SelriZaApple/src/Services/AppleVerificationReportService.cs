/*
 * Builds three report sections for a connected iOS device from text dumps that were already
 * collected: storage (NAND) details, an approximate model-family lookup, and a list of
 * verification rows. BuildNandDetails merges every dump and turns it into key/value maps, using
 * the tool runner's structured parser plus a local line parser. For each output field it walks an
 * ordered chain of sources, and the first non-blank value wins. Payloads held as bracketed hex or
 * base64 are first reduced to printable ASCII runs. BuildVerificationItems consumes the results of
 * the other two builders, so they must run first, and BuildOnlineRequiredItems filters its output.
 */
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class AppleVerificationReportService
{
    /// <summary>
    /// The runner is used here only through its ParseStructuredOutput method; TryParseLong is
    /// called on the type statically.
    /// </summary>
    private readonly AppleCliToolRunner _toolRunner = new();

    /// <summary>
    /// For each field the sources are tried in priority order: exact keys in the section-specific
    /// maps, then the merged map, then the hard-coded chip profile, then regex scans over decoded
    /// or combined text. Any field still blank at the end is set to "Okunamadi", so callers never
    /// see an empty string in the main result properties.
    /// </summary>
    public AppleNandDetailsResult BuildNandDetails(
        AppleDeviceInfoResult deviceInfo,
        AppleDiagnosticsRawResult diagnosticsData)
    {
        var result = new AppleNandDetailsResult();
        // RawInfo is flattened into "key: value" lines so that ParseText can read it back together
        // with the other dumps. A null or empty RawInfo contributes nothing.
        var rawInfoText = deviceInfo.RawInfo is { Count: > 0 }
            ? string.Join(Environment.NewLine, deviceInfo.RawInfo.Select(item => $"{item.Key}: {item.Value}"))
            : string.Empty;
        // MergeText skips blank parts, so missing dumps add no empty lines. The order matters
        // because every regex scan over combined returns its first match, so earlier dumps win.
        var combined = MergeText(
            diagnosticsData.IdeviceInfoRaw,
            string.Join(Environment.NewLine, diagnosticsData.IdeviceInfoDomains.Values),
            diagnosticsData.IORegistryRaw,
            diagnosticsData.DiagnosticsRaw,
            diagnosticsData.MobileGestaltRaw,
            rawInfoText);
        // If the disk-usage domain is absent, diskUsageRaw stays null; every helper below treats
        // null the same as empty.
        diagnosticsData.IdeviceInfoDomains.TryGetValue("com.apple.disk_usage", out var diskUsageRaw);
        var map = _toolRunner.ParseStructuredOutput(combined);
        // Pairs from the line parser overwrite structured-parser entries stored under the same
        // key, so the line-based reading takes precedence.
        foreach (var kv in ParseText(combined))
        {
            map[kv.Key] = kv.Value;
        }

        // Direct dump'tan gelen verileri öncelikle al
        var nandInfoRawDirect = FirstNonEmpty(
            ExtractNamedSection(diskUsageRaw, "NANDInfo"),
            ExtractNamedSection(diagnosticsData.DiagnosticsRaw, "NANDInfo"),
            ExtractNamedSection(diagnosticsData.IORegistryRaw, "NANDInfo"),
            FindPreferred(map, "NANDInfo"),
            Find(map, "NANDInfo"));
        // nandMap holds only the NANDInfo section, so lookups on it cannot pick up same-named keys
        // from unrelated dumps.
        var nandMap = _toolRunner.ParseStructuredOutput(nandInfoRawDirect);
        // This section is searched for only in the diagnostics and IORegistry dumps, via its
        // bracketed header; it is empty if neither dump has that header.
        var displayDataRawDirect = FirstNonEmpty(
            ExtractNamedSection(diagnosticsData.DiagnosticsRaw, "IORegistry.AppleDiagnosticDataAccessReadOnly"),
            ExtractNamedSection(diagnosticsData.IORegistryRaw, "IORegistry.AppleDiagnosticDataAccessReadOnly"));
        var displayMap = _toolRunner.ParseStructuredOutput(displayDataRawDirect);
        // Same override rule as for the merged map: line-parsed values replace structured ones.
        foreach (var kv in ParseText(displayDataRawDirect))
        {
            displayMap[kv.Key] = kv.Value;
        }

        // NANDInfo ve Display verilerini decode et
        var nandInfoRaw = ExtractNandInfoText(FirstNonEmpty(
            nandInfoRawDirect, diskUsageRaw, FindPreferred(map, "NANDInfo"), Find(map, "NANDInfo")));
        // FirstNonEmpty picks one candidate before decoding, and later candidates are not tried if
        // it fails. ExtractNandInfoText returns text only for bracketed hex or valid base64; for
        // anything else it returns empty. decodedInfo is then empty for that payload even when a
        // later candidate would have decoded.
        var displayDataRaw = ExtractNandInfoText(FirstNonEmpty(
            FindPreferred(displayMap, "AppleDiagnosticDataDisplay", "AppleDiagnosticData"),
            FindPreferred(map, "AppleDiagnosticDataDisplay", "AppleDiagnosticData"),
            Find(map, "AppleDiagnosticDataDisplay", "AppleDiagnosticData")));

        // decodedInfo joins the printable runs of both decoded payloads and is the text that the
        // marketing, vendor, display chip id and serial regexes scan.
        var decodedInfo = MergeText(nandInfoRaw, displayDataRaw);

        // Takes the first match in combined, e.g. "APPLE SSD X123" from a line such as "Model:
        // APPLE SSD X123 Media".
        var mediaName = ExtractByRegex(combined, @"APPLE SSD\s+[A-Z0-9]+", RegexOptions.IgnoreCase);
        // The most specific controller pattern is tried first, so a generic controller name is
        // used only when no specific one appears.
        var controllerName = FirstNonEmpty(
            ExtractByRegex(combined, @"AppleANS[0-9A-Za-z]+(?:Controller|CGv2Controller)", RegexOptions.IgnoreCase),
            ExtractByRegex(combined, @"AppleEmbeddedNVMeController", RegexOptions.IgnoreCase),
            ExtractByRegex(combined, @"AppleNVMeController", RegexOptions.IgnoreCase));
        // SelectBestStorageChipId removes duplicates and returns the first candidate that has a
        // chip profile, otherwise the one with the highest score. Because the ordering is stable,
        // argument order decides only ties.
        var rawChipId = SelectBestStorageChipId(
            FindPreferred(map, "ChipID"),
            FindPreferred(nandMap, "ChipID"),
            FindPreferred(displayMap, "ChipID"),
            ExtractFirstLineValue(nandInfoRaw, "ChipID"),
            ExtractFirstLineValue(decodedInfo, "ChipID"),
            ExtractFirstLineValue(combined, "ChipID"),
            Find(map, "ChipID"));
        // The profile is null for every id except the single one hard-coded in
        // ResolveStorageChipProfile.
        var chipProfile = ResolveStorageChipProfile(rawChipId);
        // The first choice is a NANDInfo value nested inside the NANDInfo section's own parse,
        // ahead of the merged map and the raw section text.
        var preferredNandPayload = FirstNonEmpty(
            FindPreferred(nandMap, "NANDInfo"),
            FindPreferred(map, "NANDInfo"),
            Find(map, "NANDInfo"),
            nandInfoRawDirect,
            diskUsageRaw);
        // The payload-based candidates decode their input first and keep only dotted versions with
        // three or more parts. The last candidate scores raw key values and a three-part regex
        // hit. Each scorer receives the iOS ProductVersion so that a value equal to it is ranked
        // down.
        var firmwareVersion = FirstNonEmpty(
            ExtractPreferredStorageVersionFromPayload(preferredNandPayload, deviceInfo.ProductVersion),
            ExtractPreferredStorageVersionFromPayload(diskUsageRaw, deviceInfo.ProductVersion),
            ExtractPreferredStorageVersionFromPayload(nandInfoRawDirect, deviceInfo.ProductVersion),
            ExtractPreferredStorageVersionFromPayload(displayDataRawDirect, deviceInfo.ProductVersion),
            ExtractPreferredStorageVersion(decodedInfo, deviceInfo.ProductVersion),
            ExtractPreferredStorageVersion(combined, deviceInfo.ProductVersion),
            SelectBestStorageFirmwareVersion(deviceInfo.ProductVersion,
                FindPreferred(nandMap, "FirmwareVersion", "NANDFirmwareVersion", "StorageFirmwareVersion"),
                FindPreferred(displayMap, "FirmwareVersion", "NANDFirmwareVersion", "StorageFirmwareVersion"),
                FindPreferred(map, "FirmwareVersion", "NANDFirmwareVersion", "StorageFirmwareVersion", "DecodedFirmwareVersion"),
                ExtractByRegex(combined, @"\b\d{2,4}\.\d{1,3}\.\d{1,3}\b")));
        // The regex fallback looks for tokens such as "tlc_3d_x" in the decoded text; the
        // profile's name outranks it.
        var nandMarketingName = FirstNonEmpty(
            FindPreferred(nandMap, "NandMarketingName"),
            FindPreferred(displayMap, "NandMarketingName"),
            FindPreferred(map, "DecodedMarketingName", "NandMarketingName"),
            chipProfile?.MarketingName,
            ExtractByRegex(decodedInfo, @"(?:tlc|qlc|mlc)_[A-Za-z0-9_]+", RegexOptions.IgnoreCase));
        // The profile vendor is used only when none of the three maps has a vendor or manufacturer
        // key.
        var vendorName = FirstNonEmpty(
            FindPreferred(nandMap, "VendorName", "Manufacturer"),
            FindPreferred(displayMap, "VendorName", "Manufacturer"),
            FindPreferred(map, "DecodedVendorName", "VendorName", "Manufacturer"),
            chipProfile?.VendorName,
            ExtractByRegex(decodedInfo, @"SanDisk|Sandisk|Samsung|Kioxia|Micron|Hynix", RegexOptions.IgnoreCase));
        // The profile's short id outranks anything that was read. The last fallbacks are the
        // controller name and the raw chip id, so ChipId can end up holding a controller name. The
        // regex is case-insensitive, so "s5x" also matches.
        var displayChipId = FirstNonEmpty(
            chipProfile?.DisplayChipId,
            FindPreferred(map, "DisplayChipId"),
            ExtractByRegex(decodedInfo, @"\bS[0-9A-Z]{2,4}\b", RegexOptions.IgnoreCase),
            controllerName,
            rawChipId);
        // SanitizeStorageToken blanks any value that contains "==", so base64-like values are
        // skipped by FirstNonEmpty. The hex fallbacks take the first standalone run of 12 to 24
        // hex digits.
        var serialNumber = FirstNonEmpty(
            SanitizeStorageToken(FindPreferred(nandMap, "StorageSerialNumber", "NANDSerialNumber")),
            SanitizeStorageToken(FindPreferred(displayMap, "StorageSerialNumber", "NANDSerialNumber")),
            SanitizeStorageToken(FindPreferred(map, "DecodedSerialNumber", "StorageSerialNumber", "NANDSerialNumber")),
            SanitizeStorageToken(FindPreferred(map, "SerialNumber")),
            SanitizeStorageToken(ExtractByRegex(decodedInfo, @"\b[a-f0-9]{12,24}\b", RegexOptions.IgnoreCase)),
            SanitizeStorageToken(ExtractByRegex(nandInfoRaw, @"\b[a-f0-9]{12,24}\b", RegexOptions.IgnoreCase)));
        // The generic "SerialNumber" key, which can also appear in the flattened RawInfo, may
        // return the device's own serial. A candidate equal to it, ignoring case, is discarded.
        if (string.Equals(serialNumber, deviceInfo.SerialNumber, StringComparison.OrdinalIgnoreCase))
        {
            serialNumber = string.Empty;
        }

        // Order of sources: an explicit type key, then the profile, then "TLC" or "QLC" inferred
        // from the marketing name (e.g. "tlc_3d_x" gives "TLC"), then "NVMe" if the media name has
        // "SSD" or any dump mentions NVMe.
        var hardDiskType = FirstNonEmpty(
            FindPreferred(map, "HardDiskType", "StorageType", "MediumType"),
            chipProfile?.HardDiskType,
            !string.IsNullOrWhiteSpace(nandMarketingName) && nandMarketingName.Contains("tlc_", StringComparison.OrdinalIgnoreCase) ? "TLC" : string.Empty,
            !string.IsNullOrWhiteSpace(nandMarketingName) && nandMarketingName.Contains("qlc_", StringComparison.OrdinalIgnoreCase) ? "QLC" : string.Empty,
            mediaName.Contains("SSD", StringComparison.OrdinalIgnoreCase) || combined.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? "NVMe" : string.Empty);
        // Parsed capacity is only a fallback for StorageSize and a source field; the device's own
        // capacity wins below.
        var storageBytes = AppleCliToolRunner.TryParseLong(map, "TotalDiskCapacity", "TotalDataCapacity", "TotalSystemCapacity");

        result.HardDiskType = FirstNonEmpty(hardDiskType, "Okunamadi");
        result.ChipId = FirstNonEmpty(displayChipId, "Okunamadi");
        result.FirmwareVersion = FirstNonEmpty(firmwareVersion, "Okunamadi");
        result.VendorName = FirstNonEmpty(vendorName, "Okunamadi");
        // The marketing name falls back to the media name and then to the controller name before
        // the placeholder.
        result.NandMarketingName = FirstNonEmpty(nandMarketingName, FirstNonEmpty(mediaName, controllerName), "Okunamadi");
        result.SerialNumber = FirstNonEmpty(serialNumber, "Okunamadi");
        // FormatBytes returns empty for null or non-positive input, so a missing device capacity
        // falls through to the parsed byte count.
        result.StorageSize = FirstNonEmpty(FormatBytes(deviceInfo.TotalDiskCapacity), FormatBytes(storageBytes), "Okunamadi");
        // Find matches keys by substring, so "NAND" stores the first key containing it (e.g.
        // "NANDInfo") in map enumeration order.
        foreach (var key in new[] { "HardDiskType", "ChipID", "FirmwareVersion", "VendorName", "NAND", "SerialNumber", "AppleDiagnosticDataDisplay" })
        {
            var value = Find(map, key);
            if (!string.IsNullOrWhiteSpace(value))
            {
                result.SourceFields[key] = value;
            }
        }

        // Each decoded value is recorded under its own key only when non-blank, so SourceFields
        // lists exactly what was found.
        if (!string.IsNullOrWhiteSpace(firmwareVersion))
        {
            result.SourceFields["DecodedFirmwareVersion"] = firmwareVersion;
        }

        if (!string.IsNullOrWhiteSpace(mediaName))
        {
            result.SourceFields["MediaName"] = mediaName;
        }

        if (!string.IsNullOrWhiteSpace(controllerName))
        {
            result.SourceFields["ControllerName"] = controllerName;
        }

        if (!string.IsNullOrWhiteSpace(nandMarketingName))
        {
            result.SourceFields["DecodedMarketingName"] = nandMarketingName;
        }

        if (!string.IsNullOrWhiteSpace(vendorName))
        {
            result.SourceFields["DecodedVendorName"] = vendorName;
        }

        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            result.SourceFields["DecodedSerialNumber"] = serialNumber;
        }

        if (!string.IsNullOrWhiteSpace(rawChipId))
        {
            result.SourceFields["RawChipId"] = rawChipId;
        }

        if (storageBytes.HasValue)
        {
            result.SourceFields["DecodedStorageBytes"] = storageBytes.Value.ToString();
        }

        // Every non-blank decoded firmware, marketing, serial, media or controller value adds a
        // SourceFields entry. In practice the status stays "Okunamadi" only when nothing at all
        // was found.
        result.Status = result.SourceFields.Count > 0 || !string.Equals(result.HardDiskType, "Okunamadi", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(result.ChipId, "Okunamadi", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(result.VendorName, "Okunamadi", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(result.StorageSize, "Okunamadi", StringComparison.OrdinalIgnoreCase)
                ? "Okundu"
                : "Okunamadi";
        // The summary uses the already-filled placeholders, e.g. "TLC / tlc_3d_x / 119.21 GB".
        result.Summary = result.Status == "Okundu"
            ? $"{result.HardDiskType} / {result.NandMarketingName} / {result.StorageSize}"
            : "Hard disk detaylari sinirli kaldi.";
        // The warning is added only in the unread case, so a successful read has an empty warning
        // list from this method.
        if (result.Status != "Okundu")
        {
            result.Warnings.Add("Hard disk detaylari iOS veya arac tarafindan donmedi.");
        }

        return result;
    }

    /// <summary>
    /// Maps the number before the comma in ProductType to a family label. Example: "iPhone14,6"
    /// gives major 14, marketing "iPhone 13 ailesi / SE 3" and CPU "A15", but that identifier is
    /// excluded from Face ID, so the biometric field becomes "Touch ID / Kisitli".
    /// </summary>
    public AppleModelLookupResult BuildModelLookup(AppleDeviceInfoResult deviceInfo)
    {
        var result = new AppleModelLookupResult { ProductType = deviceInfo.ProductType };
        // A null ProductType is treated as empty and so lands in the final else branch.
        var productType = deviceInfo.ProductType ?? string.Empty;
        if (productType.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
        {
            var major = ParseMajor(productType, "iPhone");
            result.MarketingName = major switch
            {
                10 => "iPhone X ailesi",
                11 => "iPhone XS / XR ailesi",
                12 => "iPhone 11 ailesi",
                13 => "iPhone 12 ailesi",
                14 => "iPhone 13 ailesi / SE 3",
                15 => "iPhone 14 ailesi",
                16 => "iPhone 15 ailesi",
                17 => "iPhone 16 ailesi",
                _ => "iPhone"
            };
            // Major 0, meaning unparsable, and any value above 17 fall to "Referans yok"; every
            // major from 1 to 10 shares one label.
            result.CpuName = major switch
            {
                > 0 and <= 10 => "A11 veya onceki",
                11 => "A12",
                12 => "A13",
                13 => "A14",
                14 => "A15",
                15 => "A16",
                16 => "A17 / A18 sinifi",
                17 => "A18 sinifi",
                _ => "Referans yok"
            };
            // Majors of 11 and above report Face ID, except for the two identifiers listed.
            result.SupportedBiometricType = major >= 11 && !productType.Equals("iPhone12,8", StringComparison.OrdinalIgnoreCase)
                && !productType.Equals("iPhone14,6", StringComparison.OrdinalIgnoreCase)
                ? "Face ID"
                : "Touch ID / Kisitli";
        }
        else if (productType.StartsWith("iPad", StringComparison.OrdinalIgnoreCase))
        {
            result.MarketingName = "iPad";
            result.CpuName = "Referans yok";
            result.SupportedBiometricType = "Touch ID / Face ID / Kisitli";
        }
        else
        {
            // Devices that are neither iPhone nor iPad fall back on the reported device name and
            // CPU architecture.
            result.MarketingName = FirstNonEmpty(deviceInfo.DeviceName, "Referans yok");
            result.CpuName = FirstNonEmpty(deviceInfo.CpuArchitecture, "Referans yok");
            result.SupportedBiometricType = "Referans yok";
        }

        result.Notes = "Bu model lookup lokal yaklasik aile eslemesine dayanir.";
        return result;
    }

    /// <summary>
    /// Produces 27 rows in a fixed order. Each row has a read value, a reference value, a result,
    /// notes and a source tag, and Add replaces blank cells with placeholders.
    /// </summary>
    public List<AppleVerificationItemResult> BuildVerificationItems(
        AppleHardwareAnalysisReport report,
        AppleNandDetailsResult nandDetails,
        AppleModelLookupResult modelLookup,
        AppleFaceIdLiveTestResult faceIdLiveTest)
    {
        // A null DeviceInfo or PreAnalysis is replaced by an empty instance, so the rows still
        // build and mostly read "Okunamadi".
        var deviceInfo = report.DeviceInfo ?? new AppleDeviceInfoResult();
        var preAnalysis = report.PreAnalysis ?? new AppleHardwarePreAnalysisResult();
        var items = new List<AppleVerificationItemResult>();

        Add(items, "Device Model", FirstNonEmpty(modelLookup.MarketingName, deviceInfo.DeviceName, deviceInfo.ProductType), "Referans yok", "Referans Yok", modelLookup.Notes, "ModelLookup");
        Add(items, "Device Color", Find(deviceInfo.RawInfo, "DeviceColor", "HousingColor", "Color"), "Referans yok", "Referans Yok", "Renk bilgisi her cihazda donmeyebilir.", "ideviceinfo");
        // The result column uses "Referans Yok" with a capital Y when a value was read. It is a
        // different string from the reference column's "Referans yok", though the comparisons in
        // this class ignore case.
        Add(items, "Hard Disk Capacity", FormatBytes(deviceInfo.TotalDiskCapacity), "Referans yok", string.IsNullOrWhiteSpace(FormatBytes(deviceInfo.TotalDiskCapacity)) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo/mobilegestalt");
        Add(items, "Sales Model", FirstNonEmpty(deviceInfo.ModelNumber, Find(deviceInfo.RawInfo, "ModelNumber")), "Referans yok", string.IsNullOrWhiteSpace(deviceInfo.ModelNumber) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo");
        Add(items, "Sales Area", FirstNonEmpty(deviceInfo.RegionInfo, "Okunamadi"), "Referans yok", string.IsNullOrWhiteSpace(deviceInfo.RegionInfo) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo/mobilegestalt");
        Add(items, "Model Number", FirstNonEmpty(deviceInfo.ModelNumber, "Okunamadi"), "Referans yok", string.IsNullOrWhiteSpace(deviceInfo.ModelNumber) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo");
        // Only an exact "Normal" Bluetooth status gives "Normal"; every other value, blank
        // included, gives "Kontrol Gerek".
        Add(items, "Bluetooth Address", FirstNonEmpty(deviceInfo.BluetoothAddress, "Okunamadi"), "Referans yok", preAnalysis.Connectivity.BluetoothStatus == "Normal" ? "Normal" : "Kontrol Gerek", string.Empty, "ideviceinfo/mobilegestalt");
        // The IMEI and Wi-Fi statuses are passed through unnormalized; Add turns a blank status
        // into "Okunamadi".
        Add(items, "Cellular Address", FirstNonEmpty(deviceInfo.Imei, deviceInfo.Meid, "Okunamadi"), "Referans yok", preAnalysis.Connectivity.ImeiStatus, string.Empty, "ideviceinfo/mobilegestalt");
        Add(items, "Wi-Fi Address", FirstNonEmpty(deviceInfo.WifiAddress, "Okunamadi"), "Referans yok", preAnalysis.Connectivity.WifiStatus, string.Empty, "ideviceinfo/mobilegestalt");
        Add(items, "Serial Number", FirstNonEmpty(deviceInfo.SerialNumber, "Okunamadi"), "Referans yok", string.IsNullOrWhiteSpace(deviceInfo.SerialNumber) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo");
        Add(items, "Mainboard Serial No.", Find(deviceInfo.RawInfo, "MainboardSerialNo", "MLBSerialNumber"), "Referans yok", string.IsNullOrWhiteSpace(Find(deviceInfo.RawInfo, "MainboardSerialNo", "MLBSerialNumber")) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo/ioreg");
        Add(items, "Battery Serial Number", FirstNonEmpty(preAnalysis.Battery.BatterySerialNumber, Find(deviceInfo.RawInfo, "BatterySerialNumber", "BatterySN")), "Referans yok", string.IsNullOrWhiteSpace(FirstNonEmpty(preAnalysis.Battery.BatterySerialNumber, Find(deviceInfo.RawInfo, "BatterySerialNumber", "BatterySN"))) ? "Okunamadi" : "Referans Yok", string.Empty, "battery");
        Add(items, "Rear Camera", preAnalysis.BiometricCamera.RearCameraStatus, "Referans yok", NormalizeVerificationResult(preAnalysis.BiometricCamera.RearCameraStatus), "Canli kamera acma testi yapilmadi.", "panic/log");
        Add(items, "Front Camera", preAnalysis.BiometricCamera.FrontCameraStatus, "Referans yok", NormalizeVerificationResult(preAnalysis.BiometricCamera.FrontCameraStatus), "Canli kamera acma testi yapilmadi.", "panic/log");
        Add(items, "Screen Serial Number", Find(deviceInfo.RawInfo, "ScreenSerialNumber", "DisplaySerialNumber"), "Referans yok", string.IsNullOrWhiteSpace(Find(deviceInfo.RawInfo, "ScreenSerialNumber", "DisplaySerialNumber")) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo/ioreg");
        // The score is a local heuristic string; see BuildTestingScore for the deductions.
        Add(items, "Testing Score", BuildTestingScore(preAnalysis), "Referans yok", "Referans Yok", "Skor lokal heuristik uretimidir.", "analysis");
        Add(items, "Production Date", Find(deviceInfo.RawInfo, "ProductionDate"), "Referans yok", string.IsNullOrWhiteSpace(Find(deviceInfo.RawInfo, "ProductionDate")) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo");
        // Online-only rows put the same marker text in all three columns, and
        // BuildOnlineRequiredItems selects rows by that marker in Result.
        Add(items, "Warranty Date", "Online Query gerekli", "Online Query gerekli", "Online Query gerekli", "Ucretsiz lokal veri ile kesin okunamaz.", "online");
        Add(items, "Apple ID Lock", "Online Query gerekli", "Online Query gerekli", "Online Query gerekli", "Ucretsiz lokal veri ile kesin okunamaz.", "online");
        Add(items, "Jailbroken", Find(deviceInfo.RawInfo, "Jailbroken"), "Referans yok", string.IsNullOrWhiteSpace(Find(deviceInfo.RawInfo, "Jailbroken")) ? "Okunamadi" : "Referans Yok", string.Empty, "ideviceinfo");
        // A health of 87.5 is shown as "%87.5"; the format drops trailing zeros, up to two
        // decimals.
        Add(items, "Battery Life", preAnalysis.Battery.HealthPercent.HasValue ? $"%{preAnalysis.Battery.HealthPercent:0.##}" : "Okunamadi", "Referans yok", NormalizeVerificationResult(preAnalysis.Battery.Status), string.Empty, "battery");
        Add(items, "Charge Times", preAnalysis.Battery.CycleCount?.ToString() ?? "Okunamadi", "Referans yok", preAnalysis.Battery.CycleCount.HasValue ? "Referans Yok" : "Okunamadi", string.Empty, "battery");
        Add(items, "Carrier Status", "Online Query gerekli", "Online Query gerekli", "Online Query gerekli", "Carrier online dogrulama gerektirir.", "online");
        Add(items, "Verify Serial Number", "Online Query gerekli", "Online Query gerekli", "Online Query gerekli", "Lokal olarak sadece read value saklanir.", "online");
        Add(items, "Verify UDID", "Online Query gerekli", "Online Query gerekli", "Online Query gerekli", "Lokal olarak sadece read value saklanir.", "online");
        // The live test status passes through NormalizeVerificationResult, so free-form text is
        // reduced to one of the fixed result labels.
        Add(items, "Face ID Live Test", faceIdLiveTest.Status, "Referans yok", NormalizeVerificationResult(faceIdLiveTest.Status), faceIdLiveTest.Summary, "idevicesyslog");
        Add(items, "Hard Disk Type", FirstNonEmpty(nandDetails.HardDiskType, "Okunamadi"), "Referans yok", NormalizeVerificationResult(nandDetails.Status), nandDetails.Summary, "diagnostics/ioreg");
        return items;
    }

    /// <summary>
    /// Selects rows whose Result equals the online marker, ignoring case. That includes the fixed
    /// online rows and any row whose normalized status contained "Online". Duplicate names are
    /// collapsed case-insensitively.
    /// </summary>
    public List<string> BuildOnlineRequiredItems(List<AppleVerificationItemResult> items)
    {
        return items.Where(item => string.Equals(item.Result, "Online Query gerekli", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.TestItem)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Blank read values and results become "Okunamadi" and a blank reference becomes "Referans
    /// yok"; null notes and sources become empty strings.
    /// </summary>
    private static void Add(List<AppleVerificationItemResult> items, string testItem, string readValue, string referenceValue, string result, string notes, string source)
    {
        items.Add(new AppleVerificationItemResult
        {
            TestItem = testItem,
            ReadValue = string.IsNullOrWhiteSpace(readValue) ? "Okunamadi" : readValue,
            ReferenceValue = string.IsNullOrWhiteSpace(referenceValue) ? "Referans yok" : referenceValue,
            Result = string.IsNullOrWhiteSpace(result) ? "Okunamadi" : result,
            Notes = notes ?? string.Empty,
            Source = source ?? string.Empty
        });
    }

    /// <summary>
    /// Checks substrings in a fixed order, and the first hit wins. Text containing "Normal"
    /// anywhere maps to "Normal" even if it also contains "Sorun". Text matching none of the words
    /// maps to "Okunamadi".
    /// </summary>
    private static string NormalizeVerificationResult(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return "Okunamadi";
        }
        if (status.Contains("Normal", StringComparison.OrdinalIgnoreCase))
        {
            return "Normal";
        }
        if (status.Contains("Kontrol", StringComparison.OrdinalIgnoreCase))
        {
            return "Kontrol Gerek";
        }
        if (status.Contains("Sorun", StringComparison.OrdinalIgnoreCase))
        {
            return "Sorun Suphesi";
        }
        if (status.Contains("Online", StringComparison.OrdinalIgnoreCase))
        {
            return "Online Query gerekli";
        }
        if (status.Contains("Referans", StringComparison.OrdinalIgnoreCase))
        {
            return "Referans Yok";
        }
        return "Okunamadi";
    }

    /// <summary>
    /// Starts at 100 and deducts 10 for each "Kontrol Gerek" area and 20 for each "Sorun Suphesi"
    /// area. Example: battery "Kontrol Gerek" and storage "Sorun Suphesi" give 100 - 10 - 20 = 70.
    /// </summary>
    private static string BuildTestingScore(AppleHardwarePreAnalysisResult pre)
    {
        var score = 100;
        if (pre.Battery.Status == "Kontrol Gerek") score -= 10;
        if (pre.Battery.Status == "Sorun Suphesi") score -= 20;
        if (pre.Storage.Status == "Kontrol Gerek") score -= 10;
        if (pre.Storage.Status == "Sorun Suphesi") score -= 20;
        if (pre.Connectivity.Status == "Kontrol Gerek") score -= 10;
        if (pre.Connectivity.Status == "Sorun Suphesi") score -= 20;
        if (pre.BiometricCamera.BiometricOverallStatus == "Kontrol Gerek") score -= 10;
        if (pre.BiometricCamera.BiometricOverallStatus == "Sorun Suphesi") score -= 20;
        return Math.Max(0, score).ToString();
    }

    /// <summary>
    /// Joins only non-blank parts with newlines; with all parts blank the result is an empty
    /// string.
    /// </summary>
    private static string MergeText(params string[] values)
    {
        return string.Join(Environment.NewLine, values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Parses one key/value pair per line, with ':' or '=' as the separator, optional quotes and a
    /// trailing comma. Example: "FirmwareVersion": "1.2.3", gives FirmwareVersion → 1.2.3. Lines
    /// with a blank value, spaces in the key or a quote inside the value are skipped. Later
    /// duplicates overwrite earlier ones, and keys compare case-insensitively.
    /// </summary>
    private static Dictionary<string, string> ParseText(string raw)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var match = Regex.Match(line.Trim(), @"^\s*[""']?(?<key>[A-Za-z0-9_\-\.]+)[""']?\s*[:=]\s*[""']?(?<value>[^""']+?)[""']?\s*(,)?\s*$");
            if (match.Success)
            {
                result[match.Groups["key"].Value.Trim()] = match.Groups["value"].Value.Trim();
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the text after the first case-insensitive "[name]" marker, up to the next line that
    /// holds only a bracketed header. Example: "[NANDInfo]\nA: 1\n[Other]" gives "A: 1". A missing
    /// marker or blank input gives empty.
    /// </summary>
    private static string ExtractNamedSection(string raw, string sectionName)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(sectionName))
        {
            return string.Empty;
        }

        var marker = "[" + sectionName + "]";
        var start = raw.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return string.Empty;
        }

        start += marker.Length;
        var tail = raw[start..].TrimStart('\r', '\n');
        // (?m) makes ^ and $ match at line boundaries, so only a header standing on its own line
        // ends the section.
        var nextSectionMatch = Regex.Match(tail, @"(?m)^\[[^\]\r\n]+\]\s*$");
        if (!nextSectionMatch.Success)
        {
            return tail.Trim();
        }

        return tail[..nextSectionMatch.Index].Trim();
    }

    /// <summary>
    /// Matches only when the key starts the line, so "ChipID: x" matches but "DisplayChipID: x"
    /// does not. The first such line in the text wins.
    /// </summary>
    private static string ExtractFirstLineValue(string raw, string key)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        var match = Regex.Match(
            raw,
            @"^\s*" + Regex.Escape(key) + @"\s*[:=]\s*(?<value>.+?)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // A trailing carriage return is absorbed by \s* before $, and surrounding single or double
        // quotes are stripped from the value.
        return match.Success ? match.Groups["value"].Value.Trim().Trim('"', '\'') : string.Empty;
    }

    /// <summary>
    /// For each key in turn, takes the first map entry whose name contains it and whose value is
    /// non-blank. Key order therefore outranks map order, and among several matching entries the
    /// dictionary's enumeration order decides.
    /// </summary>
    private static string Find(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
        {
            // When nothing matches, FirstOrDefault yields a default pair with a null Value, which
            // the blank check below treats as no match.
            var match = map.FirstOrDefault(item => item.Key.Contains(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));
            if (!string.IsNullOrWhiteSpace(match.Value))
            {
                return match.Value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// For each key, tries an exact name match first and then a dotted suffix. "NANDInfo.ChipID"
    /// matches the key "ChipID" but "DisplayChipID" does not. Blank values never count.
    /// </summary>
    private static string FindPreferred(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
        {
            var exact = map.FirstOrDefault(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));
            if (!string.IsNullOrWhiteSpace(exact.Value))
            {
                return exact.Value.Trim();
            }

            var scoped = map.FirstOrDefault(item => item.Key.EndsWith("." + key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(item.Value));
            if (!string.IsNullOrWhiteSpace(scoped.Value))
            {
                return scoped.Value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A single string argument binds to this overload instead of the params one; the result is the
    /// same.
    /// </summary>
    private static string Find(Dictionary<string, string> map, string key)
    {
        return Find(map, new[] { key });
    }

    /// <summary>
    /// Returns only the first trimmed match, or empty for blank input or no match.
    /// </summary>
    private static string ExtractByRegex(string raw, string pattern, RegexOptions options = RegexOptions.None)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var match = Regex.Match(raw, pattern, options);
        return match.Success ? match.Value.Trim() : string.Empty;
    }

    /// <summary>
    /// Tries, in order: a hex block in angle brackets anywhere in the value, then the whole value
    /// wrapped in brackets with non-hex characters stripped, then base64. Any exception, such as
    /// from invalid base64, yields empty.
    /// </summary>
    private static string ExtractNandInfoText(string rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return string.Empty;
        }

        try
        {
            var cleaned = rawValue.Trim().Trim('"');
            var embeddedHexMatch = Regex.Match(cleaned, @"<(?<hex>[0-9A-Fa-f\s]+)>");
            if (embeddedHexMatch.Success)
            {
                var embeddedHex = Regex.Replace(embeddedHexMatch.Groups["hex"].Value, "[^0-9A-Fa-f]", string.Empty);
                if (embeddedHex.Length >= 2)
                {
                    // Pairs of hex digits become bytes; with an odd digit count the last digit is
                    // dropped, so 7 digits give 3 bytes.
                    var embeddedBytes = Enumerable.Range(0, embeddedHex.Length / 2)
                        .Select(index => Convert.ToByte(embeddedHex.Substring(index * 2, 2), 16))
                        .ToArray();
                    return ExtractPrintableRuns(embeddedBytes);
                }
            }

            if (cleaned.StartsWith("<", StringComparison.Ordinal) && cleaned.EndsWith(">", StringComparison.Ordinal))
            {
                // Reached when the first pattern failed, e.g. because the brackets also contain
                // non-hex characters; those characters are removed here before decoding.
                var hex = Regex.Replace(cleaned[1..^1], "[^0-9A-Fa-f]", string.Empty);
                if (hex.Length >= 2)
                {
                    var decoded = Enumerable.Range(0, hex.Length / 2)
                        .Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16))
                        .ToArray();
                    return ExtractPrintableRuns(decoded);
                }
            }

            // Text that is not valid base64 throws here and ends in the catch with an empty
            // result.
            var bytes = Convert.FromBase64String(cleaned);
            return ExtractPrintableRuns(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Keeps runs of at least three printable ASCII bytes (32 to 126), joined with " | ", and drops
    /// shorter runs. Example: bytes for "AB", 0, "CDE", 0, "FGH" give "CDE | FGH".
    /// </summary>
    private static string ExtractPrintableRuns(byte[] bytes)
    {
        var result = new System.Text.StringBuilder();
        var current = new System.Text.StringBuilder();
        foreach (var value in bytes)
        {
            if (value >= 32 && value <= 126)
            {
                current.Append((char)value);
                continue;
            }

            if (current.Length >= 3)
            {
                if (result.Length > 0)
                {
                    result.Append(" | ");
                }

                result.Append(current.ToString());
            }

            current.Clear();
        }

        // Flushes a run that reaches the end of the array, since the loop writes runs out only on
        // a non-printable byte.
        if (current.Length >= 3)
        {
            if (result.Length > 0)
            {
                result.Append(" | ");
            }

            result.Append(current.ToString());
        }

        return result.ToString();
    }

    /// <summary>
    /// Strips quotes and returns empty for values containing "==", which excludes base64-padded
    /// blobs from serial selection.
    /// </summary>
    private static string SanitizeStorageToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var cleaned = value.Trim().Trim('"', '\'');
        if (cleaned.Contains("==", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return cleaned;
    }

    /// <summary>
    /// Blank candidates are dropped and duplicates removed, ignoring case. A candidate with a known
    /// profile wins outright; otherwise the highest ScoreStorageChipId wins, and ties go to the
    /// earlier argument.
    /// </summary>
    private static string SelectBestStorageChipId(params string[] candidates)
    {
        var normalized = candidates
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (normalized.Count == 0)
        {
            return string.Empty;
        }

        foreach (var candidate in normalized)
        {
            if (ResolveStorageChipProfile(candidate) is not null)
            {
                return candidate;
            }
        }

        return normalized
            .OrderByDescending(ScoreStorageChipId)
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Scores: a known profile 1000, an "S" prefix 800 plus length, a numeric value of 100000 or
    /// more 700 plus length, a smaller number 100 plus length, other text its length. Examples:
    /// "S5X" 803, "1234567" 707, "42" 102.
    /// </summary>
    private static int ScoreStorageChipId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var normalized = value.Trim();
        if (ResolveStorageChipProfile(normalized) is not null)
        {
            return 1000;
        }

        if (normalized.StartsWith("S", StringComparison.OrdinalIgnoreCase))
        {
            return 800 + normalized.Length;
        }

        if (!long.TryParse(normalized, out var numeric))
        {
            return normalized.Length;
        }

        if (numeric < 100000)
        {
            return 100 + normalized.Length;
        }

        return 700 + normalized.Length;
    }

    /// <summary>
    /// Picks the highest-scoring distinct non-blank candidate; equal scores keep argument order.
    /// </summary>
    private static string SelectBestStorageFirmwareVersion(string iosVersion, params string[] candidates)
    {
        var normalized = candidates
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (normalized.Count == 0)
        {
            return string.Empty;
        }

        return normalized
            .OrderByDescending(value => ScoreStorageFirmwareVersion(value, iosVersion))
            .FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Collects dotted versions whose first part has 2 to 4 digits and that have at least three
    /// parts: "1234.5.6" qualifies, "17.2" does not.
    /// </summary>
    private static string ExtractPreferredStorageVersion(string raw, string iosVersion)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var versions = Regex.Matches(raw, @"\b\d{2,4}\.\d{1,3}(?:\.\d{1,3})+\b")
            .Select(match => match.Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return SelectBestStorageFirmwareVersion(iosVersion, versions);
    }

    /// <summary>
    /// Decodes the payload first, so only versions inside hex or base64 content are found here;
    /// undecodable input yields empty.
    /// </summary>
    private static string ExtractPreferredStorageVersionFromPayload(string raw, string iosVersion)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var decoded = ExtractNandInfoText(raw);
        return ExtractPreferredStorageVersion(decoded, iosVersion);
    }

    /// <summary>
    /// Example with iOS "17.2.1": "1234.5.6" scores 100 (differs from iOS) + 50 (pattern) + 40
    /// (major ≥ 100) + 1234 = 1424. "17.2.1" scores 0 + 50 + 17 = 67. A value equal to the iOS
    /// version is ranked down, not excluded.
    /// </summary>
    private static int ScoreStorageFirmwareVersion(string value, string iosVersion)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        var normalized = value.Trim();
        var score = 0;
        if (!string.Equals(normalized, iosVersion, StringComparison.OrdinalIgnoreCase))
        {
            score += 100;
        }

        if (Regex.IsMatch(normalized, @"^\d{2,4}\.\d{1,3}(?:\.\d{1,3})+$"))
        {
            score += 50;
        }

        // An "mBoot" prefix also fails the integer parse below, so such values get no major bonus
        // on top of the deduction.
        if (normalized.StartsWith("mBoot", StringComparison.OrdinalIgnoreCase))
        {
            score -= 20;
        }

        if (int.TryParse(normalized.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out var major))
        {
            score += major >= 100 ? 40 : 0;
            score += major;
        }

        return score;
    }

    /// <summary>
    /// Only one trimmed id maps to a profile; every other value, including blank, gives null.
    /// </summary>
    private static StorageChipProfile? ResolveStorageChipProfile(string? rawChipId)
    {
        if (string.IsNullOrWhiteSpace(rawChipId))
        {
            return null;
        }

        return rawChipId.Trim() switch
        {
            "1327329" => new StorageChipProfile("TLC", "S5E", "Sandisk", "tlc_3d_g5_2p_512"),
            _ => null
        };
    }

    /// <summary>
    /// An immutable set of four values that BuildNandDetails uses as fallbacks for type, display
    /// id, vendor and marketing name.
    /// </summary>
    private sealed class StorageChipProfile
    {
        public StorageChipProfile(string hardDiskType, string displayChipId, string vendorName, string marketingName)
        {
            HardDiskType = hardDiskType;
            DisplayChipId = displayChipId;
            VendorName = vendorName;
            MarketingName = marketingName;
        }

        public string HardDiskType { get; }
        public string DisplayChipId { get; }
        public string VendorName { get; }
        public string MarketingName { get; }
    }

    /// <summary>
    /// Example: "iPhone14,6" gives "14" and then 14. A bare prefix, a comma at position 0 or
    /// non-numeric text gives 0.
    /// </summary>
    private static int ParseMajor(string value, string prefix)
    {
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        var raw = value[prefix.Length..];
        var commaIndex = raw.IndexOf(',');
        if (commaIndex > 0)
        {
            raw = raw[..commaIndex];
        }

        return int.TryParse(raw, out var majorValue) ? majorValue : 0;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed; nulls are allowed, and if every value is blank
    /// the result is empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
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
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. Example: 128000000000
    /// gives 119.21 GB. The number is formatted with the current culture's decimal separator.
    /// </summary>
    private static string FormatBytes(long? bytes)
    {
        if (bytes is null or <= 0)
        {
            return string.Empty;
        }

        double value = bytes.Value;
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return $"{value:0.##} {suffixes[index]}";
    }
}
