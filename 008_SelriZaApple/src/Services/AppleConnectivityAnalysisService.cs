/*
 * Builds a connectivity report for an Apple device by merging identity fields from the device info
 * with key/value pairs scraped from several raw diagnostics texts. Analyze first normalizes the
 * device info fields. It then joins all raw sources into one text, parses that into a
 * case-insensitive dictionary, and fills only fields still "Unknown" from matching keys. Each
 * Analyze* step writes a per-area status and may append warnings, and CombineStatuses folds those
 * statuses into one overall status, from which the summary and error message follow. The tri-state
 * cellular capability decides how a missing IMEI or baseband is judged.
 */
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Holds no instance state, so each Analyze call works only on its arguments and the result it
/// returns.
/// </summary>
public class AppleConnectivityAnalysisService
{
    /// <summary>
    /// Both arguments, and their RawInfo and IdeviceInfoDomains collections, are dereferenced
    /// without null checks, so they must be non-null.
    /// </summary>
    public AppleConnectivityAnalysisResult Analyze(AppleDeviceInfoResult deviceInfo, AppleDiagnosticsRawResult diagnosticsData)
    {
        // Normalize turns blank fields into "Unknown", which lets KnownOrFound below tell a
        // missing value apart from a real one.
        var result = new AppleConnectivityAnalysisResult
        {
            Imei = Normalize(deviceInfo.Imei),
            Meid = Normalize(deviceInfo.Meid),
            BasebandVersion = Normalize(deviceInfo.BasebandVersion),
            ActivationState = Normalize(deviceInfo.ActivationState),
            RegionInfo = Normalize(deviceInfo.RegionInfo),
            WifiAddress = Normalize(deviceInfo.WifiAddress),
            BluetoothAddress = Normalize(deviceInfo.BluetoothAddress)
        };

        var rawConnectivity = BuildRawConnectivityInfo(deviceInfo, diagnosticsData);
        result.RawConnectivityInfo = rawConnectivity;

        var parsed = ParseTextToDictionary(rawConnectivity);

        // For each candidate, SourceFields keeps the value of the first parsed key containing it
        // as a substring, so "IMEI" and "InternationalMobileEquipmentIdentity" may record the same
        // key's value; candidates with no match are left out.
        foreach (var key in ConnectivityKeyCandidates)
        {
            if (TryGetFirstMatchingValue(parsed, key, out var value))
            {
                result.SourceFields[key] = value;
            }
        }

        // Device info takes precedence, and a parsed value is used only when the normalized field
        // is "Unknown". Find tries its names in order and matches by substring, so "IMEI" also
        // hits a longer key such as "IMEISV" if the dictionary yields it first.
        result.Imei = KnownOrFound(result.Imei, Find(parsed, "InternationalMobileEquipmentIdentity", "IMEI"));
        result.Meid = KnownOrFound(result.Meid, Find(parsed, "MEID", "MobileEquipmentIdentifier"));
        result.BasebandVersion = KnownOrFound(result.BasebandVersion, Find(parsed, "BasebandVersion", "BasebandFirmwareVersion"));
        result.ActivationState = KnownOrFound(result.ActivationState, Find(parsed, "ActivationState", "ActivationStatus"));
        result.RegionInfo = KnownOrFound(result.RegionInfo, Find(parsed, "RegionInfo"));
        result.WifiAddress = KnownOrFound(result.WifiAddress, Find(parsed, "WiFiAddress", "WifiAddress", "wifi-address"));
        result.BluetoothAddress = KnownOrFound(result.BluetoothAddress, Find(parsed, "BluetoothAddress", "bluetooth-address"));
        // A nested block header like "CarrierBundleInfo = {" parses to the value "{", which
        // SanitizeCarrierInfo maps back to "Unknown"; the "Unknown" fallback passes through it
        // unchanged.
        result.CarrierInfo = SanitizeCarrierInfo(FirstNonEmpty(Find(parsed, "CarrierName", "CarrierBundleInfo.CarrierName", "CarrierBundleInfo", "Carrier"), "Unknown"));

        // Uses the original deviceInfo fields, not the merged ones above, for its
        // IMEI/MEID/baseband fallback.
        result.CellularCapable = DetectCellularCapability(deviceInfo, parsed);
        // HasIdentity needs at least 8 digits, so a present but short value still counts as no
        // identity.
        result.HasCellularIdentity = HasIdentity(result.Imei) || HasIdentity(result.Meid);

        // These steps rely on CellularCapable and the merged fields being set above, and their
        // warnings accumulate in this order.
        AnalyzeImei(result);
        AnalyzeBaseband(result);
        AnalyzeActivation(result);
        AnalyzeWifi(result);
        AnalyzeBluetooth(result);

        result.Status = CombineStatuses(result.ImeiStatus, result.BasebandStatus, result.ActivationStatus, result.WifiStatus, result.BluetoothStatus);

        // The generic warning is only added when no specific one exists. For example, an unknown
        // activation state with every other area Normal gives an overall "Kisitli / Okunamadi" but
        // no warning from AnalyzeActivation.
        if (result.Status == "Kisitli / Okunamadi" && result.Warnings.Count == 0)
        {
            result.Warnings.Add("Connectivity verisi kisitli/okunamadi.");
        }

        result.Summary = BuildSummary(result);
        result.ErrorMessage = result.Status == "Kisitli / Okunamadi" ? "Connectivity verisi kisitli/okunamadi." : string.Empty;

        return result;
    }

    /// <summary>
    /// Only an undetermined (null) capability with no IMEI yields the restricted status, while a
    /// device known to be non-cellular is Normal without an IMEI.
    /// </summary>
    private static void AnalyzeImei(AppleConnectivityAnalysisResult result)
    {
        var imeiDetected = HasIdentity(result.Imei);

        if (imeiDetected)
        {
            result.ImeiStatus = "Normal";
            return;
        }

        if (result.CellularCapable == true)
        {
            result.ImeiStatus = "Kontrol Gerek";
            result.Warnings.Add("Cellular cihazda IMEI bilgisi okunamadi.");
            return;
        }

        if (result.CellularCapable == false)
        {
            result.ImeiStatus = "Normal";
            return;
        }

        result.ImeiStatus = "Kisitli / Okunamadi";
    }

    /// <summary>
    /// Unlike the IMEI case, a missing baseband on a cellular device is rated "Sorun Suphesi",
    /// which CombineStatuses treats as the most severe.
    /// </summary>
    private static void AnalyzeBaseband(AppleConnectivityAnalysisResult result)
    {
        if (!IsUnknown(result.BasebandVersion))
        {
            result.BasebandStatus = "Normal";
            return;
        }

        if (result.CellularCapable == true)
        {
            result.BasebandStatus = "Sorun Suphesi";
            result.Warnings.Add("Baseband bilgisi okunamadi, cellular cihazlarda servis kontrolu onerilir.");
            return;
        }

        if (result.CellularCapable == false)
        {
            result.BasebandStatus = "Normal";
            return;
        }

        result.BasebandStatus = "Kisitli / Okunamadi";
    }

    private static void AnalyzeActivation(AppleConnectivityAnalysisResult result)
    {
        var value = result.ActivationState;

        if (IsUnknown(value))
        {
            result.ActivationStatus = "Kisitli / Okunamadi";
            return;
        }

        // "Unactivated" also contains "activated", hence the second test. "Activated" gives
        // Normal, while "Unactivated" or any text lacking "activated" gives "Kontrol Gerek" with a
        // warning.
        if (value.Contains("activated", StringComparison.OrdinalIgnoreCase) && !value.Contains("unactivated", StringComparison.OrdinalIgnoreCase))
        {
            result.ActivationStatus = "Normal";
            return;
        }

        result.ActivationStatus = "Kontrol Gerek";
        result.Warnings.Add("Activation durumu kontrol gerektiriyor.");
    }

    /// <summary>
    /// A missing Wi-Fi address is "Kontrol Gerek" whatever the cellular capability; it never yields
    /// the restricted status.
    /// </summary>
    private static void AnalyzeWifi(AppleConnectivityAnalysisResult result)
    {
        if (!IsUnknown(result.WifiAddress))
        {
            result.WifiStatus = "Normal";
            return;
        }

        result.WifiStatus = "Kontrol Gerek";
        result.Warnings.Add("Wi-Fi adresi okunamadi, panic/crash log analiziyle birlikte degerlendirilmelidir.");
    }

    private static void AnalyzeBluetooth(AppleConnectivityAnalysisResult result)
    {
        if (!IsUnknown(result.BluetoothAddress))
        {
            result.BluetoothStatus = "Normal";
            return;
        }

        result.BluetoothStatus = "Kontrol Gerek";
        result.Warnings.Add("Bluetooth adresi okunamadi, kesin yorum icin ek test gerekir.");
    }

    /// <summary>
    /// Joins the sources in a fixed order with blank lines between them. The parser lets later keys
    /// overwrite earlier ones, so this order decides which source wins on a duplicate key, and
    /// DiagnosticsRaw, added last, takes precedence. Domain sections get a "[name]" header line,
    /// which matches neither parser pattern and is dropped.
    /// </summary>
    private static string BuildRawConnectivityInfo(AppleDeviceInfoResult deviceInfo, AppleDiagnosticsRawResult diagnosticsData)
    {
        var parts = new List<string>();

        if (deviceInfo.RawInfo.Count > 0)
        {
            parts.Add(string.Join(Environment.NewLine, deviceInfo.RawInfo.Select(item => $"{item.Key}: {item.Value}")));
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.IdeviceInfoRaw))
        {
            parts.Add(diagnosticsData.IdeviceInfoRaw);
        }

        if (diagnosticsData.IdeviceInfoDomains.Count > 0)
        {
            parts.Add(string.Join(Environment.NewLine + Environment.NewLine, diagnosticsData.IdeviceInfoDomains.Select(item => $"[{item.Key}]{Environment.NewLine}{item.Value}")));
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.MobileGestaltRaw))
        {
            parts.Add(diagnosticsData.MobileGestaltRaw);
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.IORegistryRaw))
        {
            parts.Add(diagnosticsData.IORegistryRaw);
        }

        if (!string.IsNullOrWhiteSpace(diagnosticsData.DiagnosticsRaw))
        {
            parts.Add(diagnosticsData.DiagnosticsRaw);
        }

        return string.Join(Environment.NewLine + Environment.NewLine, parts.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Each line is tried first as a "key: value" or "key = value" pair and then as a one-line
    /// plist pair; lines matching neither are skipped. Keys are case-insensitive, so keys differing
    /// only in case collapse, and the later value wins.
    /// </summary>
    private static Dictionary<string, string> ParseTextToDictionary(string raw)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return dictionary;
        }

        foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                continue;
            }

            // Example: "WiFiAddress: aa:bb:cc" gives key WiFiAddress and value "aa:bb:cc", since
            // colons are allowed in the value. Optional quotes and a trailing comma are stripped.
            // A value containing a quote character, or a line with nothing after the separator,
            // does not match.
            var dash = Regex.Match(trimmed, "^\\s*[\"']?(?<key>[A-Za-z0-9_\\-\\.]+)[\"']?\\s*[:=]\\s*[\"']?(?<value>[^\"']+?)[\"']?\\s*(,)?\\s*$", RegexOptions.CultureInvariant);
            if (dash.Success)
            {
                dictionary[dash.Groups["key"].Value.Trim()] = dash.Groups["value"].Value.Trim();
                continue;
            }

            // Only matches when the <key> element and its value element sit on the same line, e.g.
            // <key>RegionInfo</key><string>LL/A</string>.
            var xmlLike = Regex.Match(trimmed, "<key>(?<key>[^<]+)</key>\\s*<[^>]+>(?<value>[^<]+)</", RegexOptions.CultureInvariant);
            if (xmlLike.Success)
            {
                dictionary[xmlLike.Groups["key"].Value.Trim()] = xmlLike.Groups["value"].Value.Trim();
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Matches by case-insensitive substring, not equality, and "first" means the dictionary's
    /// enumeration order. The returned value may be blank.
    /// </summary>
    private static bool TryGetFirstMatchingValue(Dictionary<string, string> map, string candidate, out string value)
    {
        foreach (var kv in map)
        {
            if (kv.Key.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                value = kv.Value;
                return true;
            }
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// A blank value does not make it look for another key with the same name; it moves straight on
    /// to its next name.
    /// </summary>
    private static string Find(Dictionary<string, string> map, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (TryGetFirstMatchingValue(map, key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Checks an explicit flag first, then any identity field, then the product type, and returns
    /// null when none of these decides. A flag value other than true/yes/1/false/no/0 falls through
    /// to the later checks.
    /// </summary>
    private static bool? DetectCellularCapability(AppleDeviceInfoResult deviceInfo, Dictionary<string, string> parsed)
    {
        var cellularRaw = Find(parsed, "cellular-capable", "telephony-capable");
        if (!string.IsNullOrWhiteSpace(cellularRaw))
        {
            var normalized = cellularRaw.Trim().ToLowerInvariant();
            if (normalized == "true" || normalized == "yes" || normalized == "1")
            {
                return true;
            }

            if (normalized == "false" || normalized == "no" || normalized == "0")
            {
                return false;
            }
        }

        if (!IsUnknown(deviceInfo.Imei) || !IsUnknown(deviceInfo.Meid) || !IsUnknown(deviceInfo.BasebandVersion))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(deviceInfo.ProductType))
        {
            if (deviceInfo.ProductType.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (deviceInfo.ProductType.Contains("iPod", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return null;
    }

    /// <summary>
    /// Strips every non-digit and counts what remains. "35 123456 789012 3" keeps 15 digits and
    /// passes, while a mostly-letter value with fewer than 8 digits fails.
    /// </summary>
    private static bool HasIdentity(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || IsUnknown(value))
        {
            return false;
        }

        var numeric = Regex.Replace(value, "\\D", string.Empty);
        return numeric.Length >= 8;
    }

    /// <summary>
    /// Precedence is "Sorun Suphesi", then "Kontrol Gerek", then all Normal. Anything else, such as
    /// four Normal and one "Kisitli / Okunamadi", or an unrecognized status, gives the restricted
    /// result.
    /// </summary>
    private static string CombineStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
        {
            return "Sorun Suphesi";
        }

        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
        {
            return "Kontrol Gerek";
        }

        if (statuses.All(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase)))
        {
            return "Normal";
        }

        return "Kisitli / Okunamadi";
    }

    private static string BuildSummary(AppleConnectivityAnalysisResult result)
    {
        var activationNote = IsUnknown(result.ActivationState) ? "Activation kisitli" : $"Activation: {result.ActivationState}";
        var basebandNote = IsUnknown(result.BasebandVersion) ? "Baseband kisitli" : $"Baseband: {result.BasebandVersion}";
        return $"{activationNote}. {basebandNote}. Durum: {result.Status}.";
    }

    /// <summary>
    /// Blank input, including null, becomes "Unknown"; any other value is only trimmed.
    /// </summary>
    private static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string if all are blank.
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
    /// Keeps a value the device info gave; a missing one (normalized to "Unknown") gives way to
    /// the parsed text's value, else "Unknown".
    /// </summary>
    private static string KnownOrFound(string current, string found) =>
        FirstNonEmpty(IsUnknown(current) ? string.Empty : current, found, "Unknown");

    /// <summary>
    /// Trims and ignores case, so a device that literally reports "unknown" is treated as missing.
    /// </summary>
    private static bool IsUnknown(string value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "Unknown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects values that look like structured data, long unbroken tokens or hex blobs. After
    /// quotes are stripped, a 100-character value without spaces, or "0123456789abcdef" with 16 hex
    /// characters, becomes "Unknown".
    /// </summary>
    private static string SanitizeCarrierInfo(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Unknown";
        }

        var trimmed = value.Trim().Trim('"', '\'');
        if (trimmed.StartsWith("{", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal) || trimmed == "{" || trimmed == "[" || trimmed == "}" || trimmed == "]")
        {
            return "Unknown";
        }

        if (trimmed.Length > 80 && !trimmed.Contains(' '))
        {
            return "Unknown";
        }

        if (Regex.IsMatch(trimmed, "^[A-Fa-f0-9]{16,}$"))
        {
            return "Unknown";
        }

        return trimmed;
    }

    /// <summary>
    /// Some candidates, such as ICCID and BasebandSerialNumber, only feed SourceFields and are not
    /// mapped to any result field.
    /// </summary>
    private static readonly string[] ConnectivityKeyCandidates =
    {
        "InternationalMobileEquipmentIdentity",
        "IMEI",
        "MEID",
        "BasebandVersion",
        "BasebandSerialNumber",
        "IntegratedCircuitCardIdentity",
        "ICCID",
        "CarrierBundleInfo",
        "Carrier",
        "ActivationState",
        "ActivationStatus",
        "RegionInfo",
        "WiFiAddress",
        "WifiAddress",
        "BluetoothAddress",
        "wifi-address",
        "bluetooth-address",
        "cellular-capable",
        "telephony-capable"
    };
}
