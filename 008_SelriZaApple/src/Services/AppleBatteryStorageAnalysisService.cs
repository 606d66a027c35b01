/*
 * Reads raw device-info and diagnostics text, pulls battery and storage figures out of it, and
 * grades each area into a status string with warnings and a summary. Analyze runs AnalyzeBattery
 * and AnalyzeStorage independently, then merges their warnings and ranks their two statuses into
 * one overall status. Battery parsing builds one flat key/value map from all battery-related text,
 * plus smaller maps for named bracketed sections, and takes each figure from the first source that
 * yields a value in a fixed priority order. The lookup helpers try an exact key first, then a
 * dotted suffix, and the "preferred" variants finally fall back to any key containing the name.
 * Storage figures come from device info first and fall back to keys parsed from diagnostics text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services
{
    public class AppleBatteryStorageAnalysisService
    {
        /// <summary>
        /// Used only for its structured-output parser, in ParseDiagnosticMap and ParseSectionMap;
        /// it holds the only instance state the analysis touches.
        /// </summary>
        private readonly AppleCliToolRunner _toolRunner = new AppleCliToolRunner();
        /// <summary>
        /// Only fills SourceFields for display. Each entry is matched by substring through
        /// TryGetFirstMatchingValue, so "Voltage" may pick up a BootVoltage key and
        /// "CurrentCapacity" a BatteryCurrentCapacity key, whichever the map yields first.
        /// </summary>
        private static readonly string[] BatteryKeyCandidates =
        {
            "CycleCount",
            "DesignCapacity",
            "NominalChargeCapacity",
            "AppleRawMaxCapacity",
            "MaxCapacity",
            "FullChargeCapacity",
            "CurrentCapacity",
            "BatteryCurrentCapacity",
            "StateOfCharge",
            "BatteryIsCharging",
            "ExternalConnected",
            "Voltage",
            "BootVoltage",
            "InstantAmperage",
            "Amperage",
            "Temperature",
            "Serial",
            "AdapterDetails",
            "BatteryData"
        };

        /// <summary>
        /// Battery is analysed before storage, so battery warnings appear first in the merged list
        /// and decide which storage warnings count as duplicates.
        /// </summary>
        public AppleHardwarePreAnalysisResult Analyze(AppleDeviceInfoResult deviceInfo, AppleDiagnosticsRawResult diagnosticsData)
        {
            var result = new AppleHardwarePreAnalysisResult
            {
                Battery = AnalyzeBattery(deviceInfo, diagnosticsData),
                Storage = AnalyzeStorage(deviceInfo, diagnosticsData)
            };

            result.Warnings.AddRange(result.Battery.Warnings);
            // A storage warning is skipped when an equal one, ignoring case, is already in the
            // list, so a message both areas raise appears once.
            result.Warnings.AddRange(result.Storage.Warnings.Where(warning => !result.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));

            // The overall status is the more severe of the two, with "Kisitli / Okunamadi" only
            // when neither is a problem status and they are not both "Normal".
            result.OverallStatus = CombineStatuses(result.Battery.Status, result.Storage.Status);
            result.Summary = BuildSummary(result.Battery, result.Storage);
            return result;
        }

        /// <summary>
        /// Merges diagnostics text and device-info pairs into one text, parses it into maps, and
        /// then fills every figure through FirstNonNull chains whose argument order is the source
        /// priority. The health percentage, cycle count and temperature then set the status, and
        /// each gap in the data adds its own warning.
        /// </summary>
        private AppleBatteryAnalysisResult AnalyzeBattery(AppleDeviceInfoResult deviceInfo, AppleDiagnosticsRawResult diagnosticsData)
        {
            var result = new AppleBatteryAnalysisResult();
            var deviceBatteryRaw = ExtractBatteryRaw(diagnosticsData);
            // Device-info pairs are flattened to "Key: Value" lines so the same line regex in
            // ParseDiagnosticMap can read them alongside the diagnostics text.
            var rawFromDevice = deviceInfo?.RawInfo == null || deviceInfo.RawInfo.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, deviceInfo.RawInfo.Select(item => item.Key + ": " + item.Value));
            // Diagnostics text goes first and device-info lines after it. The line pass in
            // ParseDiagnosticMap overwrites earlier keys, so a device-info line wins when both
            // carry the same key.
            result.RawBatteryInfo = string.IsNullOrWhiteSpace(rawFromDevice)
                ? deviceBatteryRaw
                : string.Join(Environment.NewLine + Environment.NewLine, new[] { deviceBatteryRaw, rawFromDevice }.Where(value => !string.IsNullOrWhiteSpace(value)));

            // With no text from either source, every figure stays unset and the method returns
            // early with the error message, leaving Status at whatever the model starts with.
            if (string.IsNullOrWhiteSpace(result.RawBatteryInfo))
            {
                result.ErrorMessage = "Batarya verisi okunamadi.";
                result.Summary = "Batarya verisi kisitli/okunamadi.";
                return result;
            }

            // The flat map covers all the text, while each section map covers only the lines under
            // one bracketed header. The sections are listed first in the chains below, so a value
            // under a known header beats the same key found anywhere else.
            var map = ParseDiagnosticMap(result.RawBatteryInfo);
            var batterySingle = ParseSectionMap(result.RawBatteryInfo, "Battery.Single");
            var batteryDomain = ParseSectionMap(result.RawBatteryInfo, "Battery.LockdownDomain");
            var smartBattery = ParseSectionMap(result.RawBatteryInfo, "IORegistry.AppleSmartBattery");
            var auth = ParseSectionMap(result.RawBatteryInfo, "IORegistry.AppleBatteryAuth");
            // Device-info pairs only fill keys the text parse did not produce, and empty values
            // are skipped, so they never blank out a parsed value.
            if (deviceInfo?.RawInfo != null)
            {
                foreach (var item in deviceInfo.RawInfo)
                {
                    if (!map.ContainsKey(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                    {
                        map[item.Key] = item.Value;
                    }
                }
            }
            foreach (var key in BatteryKeyCandidates)
            {
                if (TryGetFirstMatchingValue(map, key, out var rawValue))
                {
                    result.SourceFields[key] = rawValue;
                }
            }

            // Goes through TryParseDouble and rounds, so the substring fallback applies here and a
            // value such as "312.0" becomes 312.
            result.CycleCount = TryParseInt(map, "CycleCount");
            // Each chain tries section maps before the flat map, and tries the exact-or-suffix
            // lookup before the looser substring lookup, so a precise match always outranks a
            // partial one.
            result.DesignCapacity = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingle, "DesignCapacity"),
                TryParseExactOrSuffixDouble(batteryDomain, "DesignCapacity"),
                TryParseExactOrSuffixDouble(map, "DesignCapacity"),
                TryParseDouble(map, "DesignCapacity"));
            // When no nominal capacity exists anywhere, the raw maximum capacity and the FccComp
            // fields stand in as the actual capacity.
            result.ActualCapacity = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingle, "NominalChargeCapacity"),
                TryParseExactOrSuffixDouble(batteryDomain, "NominalChargeCapacity"),
                TryParseExactOrSuffixDouble(map, "NominalChargeCapacity"),
                TryParseExactOrSuffixDouble(map, "BatteryShutdownReason.ShutDownNominalChargeCapacity"),
                TryParseExactOrSuffixDouble(batterySingle, "AppleRawMaxCapacity", "BatteryData.FccComp1", "BatteryData.FccComp2"),
                TryParseExactOrSuffixDouble(map, "AppleRawMaxCapacity"));
            result.AppleRawMaxCapacity = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingle, "AppleRawMaxCapacity", "BatteryData.FccComp1", "BatteryData.FccComp2"),
                TryParseExactOrSuffixDouble(batteryDomain, "AppleRawMaxCapacity"),
                TryParseExactOrSuffixDouble(smartBattery, "AppleRawMaxCapacity"),
                TryParseExactOrSuffixDouble(map, "AppleRawMaxCapacity", "BatteryData.FccComp1", "BatteryData.FccComp2"),
                TryParseDouble(map, "AppleRawMaxCapacity", "MaxCapacity"));
            // The raw maximum, already resolved above, is a late fallback here, and Qmax values
            // are the very last resort.
            result.FullChargeCapacity = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingle, "FullChargeCapacity", "BatteryData.FccComp1", "BatteryData.FccComp2"),
                TryParseExactOrSuffixDouble(batteryDomain, "FullChargeCapacity"),
                TryParseExactOrSuffixDouble(smartBattery, "FullChargeCapacity", "AppleRawMaxCapacity"),
                TryParseExactOrSuffixDouble(map, "BatteryData.FccComp1", "BatteryData.FccComp2", "AppleRawMaxCapacity", "NominalChargeCapacity", "BatteryShutdownReason.ShutDownFullChargeCapacity", "BatteryShutdownReason.ShutDownNominalChargeCapacity"),
                result.AppleRawMaxCapacity,
                TryParseDouble(map, "BatteryData.Qmax[0]", "BatteryData.MaximumQmax"));
            // A full-charge value of 100 or less looks like a percentage rather than a capacity,
            // so the raw maximum replaces it when that is larger. Example: 100 with a raw maximum
            // of 2800 becomes 2800. A null full-charge value fails the comparison and is left
            // alone.
            if (result.FullChargeCapacity <= 100 &&
                result.AppleRawMaxCapacity.HasValue &&
                result.AppleRawMaxCapacity > 100)
            {
                result.FullChargeCapacity = result.AppleRawMaxCapacity;
            }
            result.ChargePercent = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingle, "StateOfCharge", "CurrentCapacity", "BatteryCurrentCapacity"),
                TryParseExactOrSuffixDouble(batteryDomain, "BatteryCurrentCapacity"),
                TryParseExactOrSuffixDouble(map, "StateOfCharge", "CurrentCapacity", "BatteryCurrentCapacity"),
                TryParseDouble(map, "StateOfCharge", "CurrentCapacity", "BatteryCurrentCapacity"));
            // Both properties carry the same state-of-charge figure.
            result.CurrentCapacity = result.ChargePercent;
            // NormalizeVoltage turns millivolt readings into volts, so 4123 becomes 4.123 while
            // 4.12 stays as it is.
            result.Voltage = NormalizeVoltage(FirstNonNull(TryParseExactOrSuffixDouble(batterySingle, "Voltage", "InstantVoltage", "AppleRawBatteryVoltage"), TryParseExactOrSuffixDouble(smartBattery, "Voltage"), TryParseExactOrSuffixDouble(map, "Voltage", "InstantVoltage", "VoltageNow", "BatteryVoltage", "AppleRawBatteryVoltage"), TryParseDouble(map, "InstantVoltage", "Voltage", "VoltageNow", "BatteryVoltage", "AppleRawBatteryVoltage")));
            result.BootVoltage = NormalizeVoltage(FirstNonNull(TryParseExactOrSuffixDouble(batterySingle, "BootVoltage"), TryParseExactOrSuffixDouble(map, "BootVoltage"), TryParseDouble(map, "BootVoltage")));
            // Only rounds the value to whole units; no unit conversion is applied to current.
            result.InstantAmperage = NormalizeAmperage(FirstNonNull(TryParseExactOrSuffixDouble(batterySingle, "InstantAmperage", "Amperage"), TryParseExactOrSuffixDouble(smartBattery, "Amperage", "InstantAmperage"), TryParseExactOrSuffixDouble(map, "InstantAmperage", "Amperage", "BatteryData.FilteredCurrent", "ChargingCurrent"), TryParseDouble(map, "InstantAmperage", "Amperage", "BatteryData.FilteredCurrent", "ChargingCurrent")));
            // The key-based parse across all maps comes first. Reading the raw section text
            // directly is the fallback when no map yields a temperature.
            result.Temperature = FirstNonNull(
                TryParseTemperature(new[] { batterySingle, smartBattery, batteryDomain, auth, map }),
                TryParseSectionTemperature(result.RawBatteryInfo, "Battery.Single"),
                TryParseSectionTemperature(result.RawBatteryInfo, "IORegistry.AppleSmartBattery"),
                TryParseSectionTemperature(result.RawBatteryInfo, "Battery.LockdownDomain"));
            // FullyCharged is the last key tried in each map, so its value stands in when neither
            // charging key parses in that map.
            result.IsCharging = FirstNonNullBool(TryParseBool(batterySingle, "BatteryIsCharging", "IsCharging", "FullyCharged"), TryParseBool(batteryDomain, "BatteryIsCharging", "IsCharging", "FullyCharged"), TryParseBool(map, "BatteryIsCharging", "IsCharging", "FullyCharged"));
            result.ExternalConnected = FirstNonNullBool(TryParseBool(batterySingle, "ExternalConnected", "ExternalChargeCapable"), TryParseBool(batteryDomain, "ExternalConnected", "ExternalChargeCapable"), TryParseBool(map, "ExternalConnected", "ExternalChargeCapable"));
            result.BatterySerialNumber = FirstNonEmpty(
                TryGetString(batterySingle, "BatteryData.Serial", "Serial"),
                TryGetString(auth, "BatteryData.Serial", "Serial"),
                TryGetString(map, "BatteryData.Serial", "Serial"));
            result.BatterySerialNumber = SanitizeToken(result.BatterySerialNumber);
            // Must run after IsCharging and ExternalConnected are set, because the charge mode
            // text is chosen from those two flags.
            result.ChargeMode = BuildChargeMode(batterySingle, batteryDomain, smartBattery, map, result);
            // Must run after all the capacities are resolved, because health is a ratio of those
            // capacities to the design capacity.
            result.HealthPercent = CalculateHealth(result);

            // Lets a missing health percentage still count as "Normal" when at least one other
            // figure was read; with none, Status keeps its initial value.
            var hasAnyData = result.CycleCount.HasValue || result.ActualCapacity.HasValue || result.DesignCapacity.HasValue || result.ChargePercent.HasValue || result.IsCharging.HasValue || result.ExternalConnected.HasValue || result.Voltage.HasValue || result.Temperature.HasValue;

            // Health bands: 90 and above is "Normal", 80 to under 90 is "Kontrol Gerek", and below
            // 80 is "Sorun Suphesi". Example: 85.4 gives "Kontrol Gerek".
            if (!result.HealthPercent.HasValue)
            {
                result.Warnings.Add("Batarya saglik yuzdesi hesaplanamadi.");
                result.Status = hasAnyData ? "Normal" : result.Status;
            }
            else if (result.HealthPercent >= 90)
            {
                result.Status = "Normal";
            }
            else if (result.HealthPercent >= 80)
            {
                result.Status = "Kontrol Gerek";
                result.Warnings.Add("Batarya sagligi dusmeye baslamis gorunuyor.");
            }
            else
            {
                result.Status = "Sorun Suphesi";
                result.Warnings.Add("Batarya sagligi dusuk gorunuyor, servis kontrolu onerilir.");
            }

            // 800 or more cycles forces "Sorun Suphesi" whatever the health says. 500 to 799
            // raises only "Normal" to "Kontrol Gerek" and keeps a worse status as it is.
            if (result.CycleCount.HasValue && result.CycleCount.Value >= 800)
            {
                result.Status = "Sorun Suphesi";
                result.Warnings.Add("Cycle count yuksek gorunuyor.");
            }
            else if (result.CycleCount.HasValue && result.CycleCount.Value >= 500)
            {
                result.Status = result.Status == "Normal" ? "Kontrol Gerek" : result.Status;
                result.Warnings.Add("Cycle count servis kontrolu gerektirebilir.");
            }

            // Above 45 degrees the status becomes "Kontrol Gerek" unless it is already "Sorun
            // Suphesi". This also replaces a "Normal" set by the health bands.
            if (result.Temperature.HasValue && result.Temperature.Value > 45)
            {
                result.Status = result.Status == "Sorun Suphesi" ? result.Status : "Kontrol Gerek";
                result.Warnings.Add("Batarya sicakligi yuksek gorunuyor.");
            }

            if (!result.Voltage.HasValue)
            {
                result.Warnings.Add("Voltaj bilgisi kisitli.");
            }

            if (!result.IsCharging.HasValue && !result.ExternalConnected.HasValue)
            {
                result.Warnings.Add("Sarj durumu kisitli.");
            }

            if (result.Status == "Kisitli / Okunamadi" && result.Warnings.Count == 0)
            {
                result.Warnings.Add("Batarya verisi kisitli/okunamadi.");
            }

            // Built last so the summary reflects the final status after the cycle and temperature
            // checks.
            result.Summary = BuildBatterySummary(result);
            return result;
        }

        /// <summary>
        /// Starts from the capacities in device info and computes usage from them. It then fills
        /// any gaps from keys parsed out of the storage-related diagnostics text and recomputes
        /// usage before grading free space and usage.
        /// </summary>
        private AppleStorageAnalysisResult AnalyzeStorage(AppleDeviceInfoResult deviceInfo, AppleDiagnosticsRawResult diagnosticsData)
        {
            var result = new AppleStorageAnalysisResult
            {
                TotalDiskCapacity = deviceInfo.TotalDiskCapacity,
                AvailableDiskCapacity = deviceInfo.AvailableDiskCapacity
            };

            // Used bytes are clamped at zero so that an available value above the total cannot
            // give negative usage. The percentage is computed only for a positive total.
            if (result.TotalDiskCapacity.HasValue && result.AvailableDiskCapacity.HasValue)
            {
                result.UsedDiskCapacity = Math.Max(0, result.TotalDiskCapacity.Value - result.AvailableDiskCapacity.Value);
                if (result.TotalDiskCapacity > 0)
                {
                    result.UsedPercent = Math.Round((double)result.UsedDiskCapacity.Value / result.TotalDiskCapacity.Value * 100d, 2);
                }
            }

            var storageRaw = ExtractStorageRaw(diagnosticsData);
            var storageMap = ParseDiagnosticMap(storageRaw);
            // Unlike the battery merge, device-info pairs are added here even with empty values,
            // but only under keys the text parse did not already produce.
            foreach (var item in deviceInfo.RawInfo)
            {
                if (!storageMap.ContainsKey(item.Key))
                {
                    storageMap[item.Key] = item.Value;
                }
            }

            result.RawStorageInfo = storageMap;
            // Each key list is tried in order through the preferred lookup, so the exact name
            // beats a dotted suffix, which in turn beats any key merely containing the name.
            result.FileSystemFree = TryParseLong(storageMap, "FSFreeBytes", "FileSystemFree", "SystemFree", "FreeBytes");
            result.FileSystemTotal = TryParseLong(storageMap, "FSTotalBytes", "FileSystemTotal", "SystemTotal", "TotalBytes");
            // Fallbacks run only for values device info did not supply, so a device-info capacity
            // always wins over a parsed one.
            if (!result.TotalDiskCapacity.HasValue)
            {
                result.TotalDiskCapacity = TryParseLong(storageMap, "TotalDiskCapacity", "TotalDataCapacity", "TotalSystemCapacity");
            }
            if (!result.AvailableDiskCapacity.HasValue)
            {
                result.AvailableDiskCapacity = TryParseLong(storageMap, "AmountDataAvailable", "TotalDataAvailable", "TotalSystemAvailable", "AvailableDiskCapacity");
            }
            var totalData = TryParseLong(storageMap, "TotalDataCapacity");
            var totalSystem = TryParseLong(storageMap, "TotalSystemCapacity");
            if (!result.TotalDiskCapacity.HasValue && totalData.HasValue && totalSystem.HasValue && totalData > 0 && totalSystem >= 0)
            {
                result.TotalDiskCapacity = totalData + totalSystem;
            }
            // File-system totals are the last resort, used only if no capacity key parsed.
            if (!result.TotalDiskCapacity.HasValue && result.FileSystemTotal.HasValue)
            {
                result.TotalDiskCapacity = result.FileSystemTotal;
            }
            if (!result.AvailableDiskCapacity.HasValue && result.FileSystemFree.HasValue)
            {
                result.AvailableDiskCapacity = result.FileSystemFree;
            }
            // Recomputed because the fallbacks above may have filled the total or the available
            // value. Example: total 1000 and available 250 give used 750 and a usage of 75.
            if (result.TotalDiskCapacity.HasValue && result.AvailableDiskCapacity.HasValue)
            {
                result.UsedDiskCapacity = Math.Max(0, result.TotalDiskCapacity.Value - result.AvailableDiskCapacity.Value);
                if (result.TotalDiskCapacity > 0)
                {
                    result.UsedPercent = Math.Round((double)result.UsedDiskCapacity.Value / result.TotalDiskCapacity.Value * 100d, 2);
                }
            }

            var storageIndicators = FindStorageIndicators(storageRaw);
            // Set early so the level still reflects found keywords when the method returns early
            // below.
            result.NandWarningLevel = storageIndicators.Count > 0 ? "Okundu" : result.NandWarningLevel;

            // Without both capacities no grading is possible, so the result is marked limited and
            // returned with its error message.
            if (!result.TotalDiskCapacity.HasValue || !result.AvailableDiskCapacity.HasValue)
            {
                result.Status = "Kisitli / Okunamadi";
                result.StorageWarningLevel = "Kisitli / Okunamadi";
                result.ErrorMessage = "Disk kapasite bilgisi kisitli.";
                result.Summary = "Disk/NAND analizi kisitli.";
                return result;
            }

            // A zero or negative total, a negative free value, or more free space than the total
            // marks the data as inconsistent and stops grading.
            if (result.TotalDiskCapacity <= 0 || result.AvailableDiskCapacity < 0 || result.AvailableDiskCapacity > result.TotalDiskCapacity)
            {
                result.Status = "Kisitli / Okunamadi";
                result.StorageWarningLevel = "Kisitli / Okunamadi";
                result.ErrorMessage = "Disk kapasite verisi tutarsiz gorunuyor.";
                result.Warnings.Add("Disk kapasite verisi tutarsiz gorunuyor.");
                result.Summary = "Disk verisi tutarsiz/kisitli.";
                return result;
            }

            result.Status = "Normal";
            result.StorageWarningLevel = "Normal";
            result.NandWarningLevel = storageIndicators.Count > 0 ? "Okundu" : "Normal";

            // Under 1 GiB free is "Sorun Suphesi" and under 5 GiB is "Kontrol Gerek". Both checks
            // use absolute bytes, not the usage percentage.
            if (result.AvailableDiskCapacity < 1L * 1024 * 1024 * 1024)
            {
                result.Status = "Sorun Suphesi";
                result.StorageWarningLevel = "Sorun Suphesi";
                result.Warnings.Add("Disk bos alan kritik seviyede.");
            }
            else if (result.AvailableDiskCapacity < 5L * 1024 * 1024 * 1024)
            {
                result.Status = "Kontrol Gerek";
                result.StorageWarningLevel = "Kontrol Gerek";
                result.Warnings.Add("Disk bos alan dusuk gorunuyor.");
            }

            // Usage above 95 percent raises only a non-critical status to "Kontrol Gerek". A null
            // percentage fails the comparison and adds no warning.
            if (result.UsedPercent > 95)
            {
                result.Status = result.Status == "Sorun Suphesi" ? result.Status : "Kontrol Gerek";
                result.StorageWarningLevel = result.StorageWarningLevel == "Sorun Suphesi" ? result.StorageWarningLevel : "Kontrol Gerek";
                result.Warnings.Add("Disk kullanim orani yuksek gorunuyor.");
            }

            result.Summary = BuildStorageSummary(result);
            return result;
        }

        /// <summary>
        /// Ranks "Sorun Suphesi" above "Kontrol Gerek" above "Normal". Any other mix falls through
        /// to limited; for example, "Normal" with "Kisitli / Okunamadi" gives "Kisitli /
        /// Okunamadi".
        /// </summary>
        private static string CombineStatuses(string batteryStatus, string storageStatus)
        {
            if (batteryStatus == "Sorun Suphesi" || storageStatus == "Sorun Suphesi") return "Sorun Suphesi";
            if (batteryStatus == "Kontrol Gerek" || storageStatus == "Kontrol Gerek") return "Kontrol Gerek";
            if (batteryStatus == "Normal" && storageStatus == "Normal") return "Normal";
            return "Kisitli / Okunamadi";
        }

        private static string BuildSummary(AppleBatteryAnalysisResult battery, AppleStorageAnalysisResult storage)
        {
            // Trim removes the joining space when either summary is empty or null.
            return (battery.Summary + " " + storage.Summary).Trim();
        }

        /// <summary>
        /// Each source is kept whole when it mentions any keyword, ignoring case, and unrelated
        /// lines in it come along too. The kept sources are separated by blank lines, and domain
        /// texts are joined into one candidate first.
        /// </summary>
        private static string ExtractBatteryRaw(AppleDiagnosticsRawResult diagnosticsData)
        {
            var candidates = new[]
            {
                diagnosticsData.IdeviceInfoRaw,
                string.Join(Environment.NewLine, diagnosticsData.IdeviceInfoDomains.Values),
                diagnosticsData.IORegistryRaw,
                diagnosticsData.DiagnosticsRaw,
                diagnosticsData.MobileGestaltRaw
            };

            return string.Join(Environment.NewLine + Environment.NewLine, candidates.Where(value =>
                ContainsAny(value, "Battery", "Charge", "CycleCount", "AppleRawMaxCapacity", "NominalChargeCapacity", "Voltage", "BootVoltage", "Temperature", "GasGauge", "ExternalConnected", "BatteryCurrentCapacity", "AppleSmartBattery")));
        }

        /// <summary>
        /// Uses the same source list as the battery extraction but with storage keywords, so one
        /// source text can feed both analyses.
        /// </summary>
        private static string ExtractStorageRaw(AppleDiagnosticsRawResult diagnosticsData)
        {
            var candidates = new[]
            {
                diagnosticsData.IdeviceInfoRaw,
                string.Join(Environment.NewLine, diagnosticsData.IdeviceInfoDomains.Values),
                diagnosticsData.IORegistryRaw,
                diagnosticsData.DiagnosticsRaw,
                diagnosticsData.MobileGestaltRaw
            };

            return string.Join(Environment.NewLine + Environment.NewLine, candidates.Where(value =>
                ContainsAny(value, "NAND", "NVMe", "storage", "Storage", "disk", "Disk", "filesystem", "FileSystem", "ASPStorage", "ANS", "TotalSystemCapacity", "TotalSystemAvailable", "TotalDiskCapacity")));
        }

        /// <summary>
        /// Null or whitespace input matches nothing. Keys match as substrings, ignoring case.
        /// </summary>
        private static bool ContainsAny(string? input, params string[] keys)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            return keys.Any(key => input.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Runs two passes over the same text. The structured parser fills the map first, then a
        /// line regex overwrites it, so a plain "key: value" or "key = value" line wins for the
        /// same key. Keys compare ignoring case.
        /// </summary>
        private Dictionary<string, string> ParseDiagnosticMap(string raw)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;

            var structured = _toolRunner.ParseStructuredOutput(raw);
            foreach (var item in structured)
            {
                map[item.Key] = item.Value;
            }

            var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
            foreach (var line in lines)
            {
                // Accepts optionally quoted keys made of letters, digits, underscore, dash and
                // dot, followed by ":" or "=", an optionally quoted value and an optional trailing
                // comma. Example: "CycleCount" = 312, yields key CycleCount and value 312. Keys
                // with spaces and values holding quotes do not match.
                var match = Regex.Match(line, @"^\s*[""']?(?<key>[A-Za-z0-9_\-\.]+)[""']?\s*[:=]\s*[""']?(?<value>[^""']+?)[""']?\s*(,)?\s*$");
                if (!match.Success) continue;
                map[match.Groups["key"].Value.Trim()] = match.Groups["value"].Value.Trim();
            }

            return map;
        }

        /// <summary>
        /// Parses one bracketed section. The line regex is used only when the structured parser
        /// returns nothing, so the two passes never mix within a section.
        /// </summary>
        private Dictionary<string, string> ParseSectionMap(string raw, string sectionName)
        {
            var section = ExtractNamedSection(raw, sectionName);
            if (string.IsNullOrWhiteSpace(section)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _toolRunner.ParseStructuredOutput(section))
            {
                map[item.Key] = item.Value;
            }

            if (map.Count == 0)
            {
                foreach (var item in ParseFlatKeyValueLines(section))
                {
                    map[item.Key] = item.Value;
                }
            }

            return map;
        }

        /// <summary>
        /// Uses the same line pattern as ParseDiagnosticMap. A later line with the same key
        /// replaces an earlier one.
        /// </summary>
        private static Dictionary<string, string> ParseFlatKeyValueLines(string raw)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw)) return map;

            foreach (var line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var match = Regex.Match(line.Trim(), @"^\s*[""']?(?<key>[A-Za-z0-9_\-\.]+)[""']?\s*[:=]\s*[""']?(?<value>[^""']+?)[""']?\s*(,)?\s*$");
                if (!match.Success) continue;
                map[match.Groups["key"].Value.Trim()] = match.Groups["value"].Value.Trim();
            }

            return map;
        }

        /// <summary>
        /// Finds the first "[name]" anywhere in the text, ignoring case, and returns the text up to
        /// the next line that is only a bracketed header. Example: "[Battery.Single]\nCycleCount:
        /// 5\n[Other]" gives "CycleCount: 5". A missing header gives an empty string.
        /// </summary>
        private static string ExtractNamedSection(string raw, string sectionName)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(sectionName))
            {
                return string.Empty;
            }

            var sectionHeader = "[" + sectionName + "]";
            var start = raw.IndexOf(sectionHeader, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return string.Empty;
            }

            start += sectionHeader.Length;
            var remainder = raw[start..].TrimStart('\r', '\n');
            var nextSectionMatch = Regex.Match(remainder, @"(?m)^\[[^\]\r\n]+\]\s*$");
            return nextSectionMatch.Success
                ? remainder[..nextSectionMatch.Index].Trim()
                : remainder.Trim();
        }

        /// <summary>
        /// Returns the first key in map enumeration order whose name contains the candidate,
        /// ignoring case. Unlike the other lookups, it can return an empty value.
        /// </summary>
        private static bool TryGetFirstMatchingValue(Dictionary<string, string> map, string candidate, out string value)
        {
            foreach (var item in map)
            {
                if (item.Key.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    value = item.Value;
                    return true;
                }
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Math.Round uses banker's rounding here, so 2.5 becomes 2. A value outside the int range
        /// makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        private static int? TryParseInt(Dictionary<string, string> map, params string[] keys)
        {
            var value = TryParseDouble(map, keys);
            return value.HasValue ? Convert.ToInt32(Math.Round(value.Value)) : null;
        }

        private static long? TryParseLong(Dictionary<string, string> map, params string[] keys)
        {
            var value = TryParseDouble(map, keys);
            return value.HasValue ? Convert.ToInt64(Math.Round(value.Value)) : null;
        }

        /// <summary>
        /// Tries keys in order. For each value it strips everything except digits, minus signs,
        /// commas and dots, then turns commas into dots. Example: "4123 mV" parses as 4123.
        /// "1,234.5" becomes "1.234.5", fails to parse, and the loop moves on to the next key.
        /// </summary>
        private static double? TryParseDouble(Dictionary<string, string> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                var exists = TryGetPreferredValue(map, key, out var raw);
                if (exists && !string.IsNullOrWhiteSpace(raw))
                {
                    var cleaned = Regex.Replace(raw, @"[^0-9\-,\.]", string.Empty).Replace(',', '.');
                    if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Searches the tiers in order (direct temperature keys, shutdown temperature, lifetime
        /// average, then the looser substring lookup) and checks all maps within a tier before
        /// moving on. The result is scaled by size: above 100000 is dropped, above 1000 is divided
        /// by 100, and above 200 by 10. Example: 3050 and 305 both give 30.5.
        /// </summary>
        private static double? TryParseTemperature(params Dictionary<string, string>[] maps)
        {
            var direct = maps
                .Select(map => TryParseExactOrSuffixDouble(map, "Temperature", "BatteryTemperature"))
                .FirstOrDefault(value => value.HasValue) ??
                maps
                    .Select(map => TryParseExactOrSuffixDouble(map, "BatteryShutdownReason.ShutDownTemperature"))
                    .FirstOrDefault(value => value.HasValue) ??
                maps
                    .Select(map => TryParseExactOrSuffixDouble(map, "BatteryData.LifetimeData.AverageTemperature"))
                    .FirstOrDefault(value => value.HasValue) ??
                maps
                    .Select(map => TryParseDouble(map, "Temperature", "BatteryTemperature"))
                    .FirstOrDefault(value => value.HasValue);
            if (!direct.HasValue)
            {
                return null;
            }

            if (direct > 100000) return null;
            if (direct > 1000) return Math.Round(direct.Value / 100d, 2);
            if (direct > 200) return Math.Round(direct.Value / 10d, 2);
            return Math.Round(direct.Value, 2);
        }

        /// <summary>
        /// Accepts true, 1 or yes and false, 0 or no, ignoring case and surrounding spaces. Any
        /// other text moves on to the next key instead of deciding the result.
        /// </summary>
        private static bool? TryParseBool(Dictionary<string, string> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                var exists = TryGetPreferredValue(map, key, out var raw);
                if (exists && !string.IsNullOrWhiteSpace(raw))
                {
                    if (raw.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || raw.Trim() == "1" || raw.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (raw.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) || raw.Trim() == "0" || raw.Trim().Equals("no", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries an exact key, then a key ending in "." plus the candidate, skipping empty values
        /// in both passes; for example, "Serial" finds "BatteryData.Serial". Only then does it fall
        /// back to a plain substring match.
        /// </summary>
        private static bool TryGetPreferredValue(Dictionary<string, string> map, string candidate, out string value)
        {
            foreach (var item in map)
            {
                if (!item.Key.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    value = item.Value;
                    return true;
                }
            }

            foreach (var item in map)
            {
                if (!item.Key.EndsWith("." + candidate, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    value = item.Value;
                    return true;
                }
            }

            return TryGetFirstMatchingValue(map, candidate, out value);
        }

        /// <summary>
        /// Same as TryGetPreferredValue but without the substring fallback. Because the suffix must
        /// follow a dot, "Voltage" does not match "BootVoltage".
        /// </summary>
        private static bool TryGetExactOrSuffixValue(Dictionary<string, string> map, string candidate, out string value)
        {
            foreach (var item in map)
            {
                if (!item.Key.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    value = item.Value;
                    return true;
                }
            }

            foreach (var item in map)
            {
                if (!item.Key.EndsWith("." + candidate, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(item.Value))
                {
                    value = item.Value;
                    return true;
                }
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or an empty string, so callers never receive
        /// null.
        /// </summary>
        private static string TryGetString(Dictionary<string, string> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                var exists = TryGetPreferredValue(map, key, out var raw);
                if (exists && !string.IsNullOrWhiteSpace(raw))
                {
                    return raw.Trim();
                }
            }

            return string.Empty;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the same cleaning and parsing as TryParseDouble but with the stricter
        /// exact-or-suffix lookup.
        /// </summary>
        private static double? TryParseExactOrSuffixDouble(Dictionary<string, string> map, params string[] keys)
        {
            foreach (var key in keys)
            {
                var exists = TryGetExactOrSuffixValue(map, key, out var raw);
                if (exists && !string.IsNullOrWhiteSpace(raw))
                {
                    var cleaned = Regex.Replace(raw, @"[^0-9\-,\.]", string.Empty).Replace(',', '.');
                    if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Argument order is the priority order. An explicit 0 counts as a value and stops the
        /// search.
        /// </summary>
        private static double? FirstNonNull(params double?[] values)
        {
            foreach (var value in values)
            {
                if (value.HasValue) return value;
            }

            return null;
        }

        private static bool? FirstNonNullBool(params bool?[] values)
        {
            foreach (var value in values)
            {
                if (value.HasValue) return value;
            }

            return null;
        }

        /// <summary>
        /// Values above 100 are read as millivolts and divided by 1000. Example: 3870 gives 3.87,
        /// while 4.2 stays 4.2.
        /// </summary>
        private static double? NormalizeVoltage(double? value)
        {
            if (!value.HasValue) return null;
            if (value > 100) return Math.Round(value.Value / 1000d, 3);
            return Math.Round(value.Value, 3);
        }

        /// <summary>
        /// Rounds to whole units using banker's rounding.
        /// </summary>
        private static double? NormalizeAmperage(double? value)
        {
            if (!value.HasValue) return null;
            return Math.Round(value.Value, 0);
        }

        /// <summary>
        /// Charging with both a description and positive watts gives "description (W)"; for
        /// example, a 12.5 watt adapter gives "(12.5W)". Failing that, the description alone, then
        /// a fixed text based on ExternalConnected, then a generic charging text. When not
        /// charging, only an external connection produces text.
        /// </summary>
        private static string BuildChargeMode(
            Dictionary<string, string> batterySingleMap,
            Dictionary<string, string> batteryDomainMap,
            Dictionary<string, string> smartBatteryMap,
            Dictionary<string, string> map,
            AppleBatteryAnalysisResult result)
        {
            var description = FirstNonEmpty(
                SanitizeToken(TryGetString(batterySingleMap, "AdapterDetails.Description")),
                SanitizeToken(TryGetString(batteryDomainMap, "AdapterDetails.Description")),
                SanitizeToken(TryGetString(smartBatteryMap, "AdapterDetails.Description")),
                SanitizeToken(TryGetString(map, "AdapterDetails.Description")));
            // Wattage is searched in three maps; the smart-battery section is not consulted for
            // it.
            var watts = FirstNonNull(
                TryParseExactOrSuffixDouble(batterySingleMap, "AdapterDetails.Watts"),
                TryParseExactOrSuffixDouble(batteryDomainMap, "AdapterDetails.Watts"),
                TryParseExactOrSuffixDouble(map, "AdapterDetails.Watts"));

            if (result.IsCharging == true)
            {
                if (!string.IsNullOrWhiteSpace(description) && watts.HasValue && watts > 0)
                {
                    return $"{description} ({watts:0.#}W)";
                }

                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }

                if (result.ExternalConnected == true)
                {
                    return "Harici sarj bagli";
                }

                return "Sarj oluyor";
            }

            if (result.ExternalConnected == true)
            {
                return "Harici baglanti var";
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the first line in the section that starts with an optionally quoted Temperature
        /// key and a signed number with an optional decimal part, then scales it like
        /// TryParseTemperature. Example: "Temperature = 2950" gives 29.5. Unlike that method, very
        /// large values are not dropped.
        /// </summary>
        private static double? TryParseSectionTemperature(string raw, string sectionName)
        {
            var section = ExtractNamedSection(raw, sectionName);
            if (string.IsNullOrWhiteSpace(section))
            {
                return null;
            }

            var match = Regex.Match(section, @"(?im)^\s*[""']?Temperature[""']?\s*[:=]\s*(?<value>-?[0-9]+(?:[.,][0-9]+)?)");
            if (!match.Success)
            {
                return null;
            }

            if (!double.TryParse(match.Groups["value"].Value.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            if (value > 1000) return Math.Round(value / 100d, 2);
            if (value > 200) return Math.Round(value / 10d, 2);
            return Math.Round(value, 2);
        }

        /// <summary>
        /// Trims whitespace first, then quotes, commas and semicolons from both ends, so "ABC";
        /// becomes ABC. Inner characters are kept.
        /// </summary>
        private static string SanitizeToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim().Trim('"', '\'', ',', ';');
        }

        /// <summary>
        /// Divides the raw maximum, or failing that the full-charge or actual capacity, by the
        /// design capacity. Each candidate must exceed 500, so a percentage-like value is never
        /// used. Ratios outside 0 to 120 give null, and 100 to 105 is capped at 100. Example: 2800
        /// over 3000 gives 93.33, 3100 over 3000 gives 100, and 3700 over 3000 gives null.
        /// </summary>
        private static double? CalculateHealth(AppleBatteryAnalysisResult battery)
        {
            double? rawHealth = null;
            var hasRawMax = battery.AppleRawMaxCapacity > 500;
            var hasFullCharge = battery.FullChargeCapacity > 500;
            var hasActual = battery.ActualCapacity > 500;
            if (battery.DesignCapacity > 0 && battery.AppleRawMaxCapacity.HasValue && battery.AppleRawMaxCapacity > 0 && hasRawMax)
            {
                rawHealth = battery.AppleRawMaxCapacity.Value / battery.DesignCapacity * 100d;
            }
            else if (battery.DesignCapacity > 0 && battery.FullChargeCapacity.HasValue && battery.FullChargeCapacity > 0 && hasFullCharge)
            {
                rawHealth = battery.FullChargeCapacity.Value / battery.DesignCapacity * 100d;
            }
            else if (battery.DesignCapacity > 0 && battery.ActualCapacity.HasValue && battery.ActualCapacity > 0 && hasActual)
            {
                rawHealth = battery.ActualCapacity.Value / battery.DesignCapacity * 100d;
            }

            if (!rawHealth.HasValue)
            {
                return null;
            }

            if (rawHealth < 0 || rawHealth > 120)
            {
                return null;
            }

            if (rawHealth > 100 && rawHealth <= 105)
            {
                rawHealth = 100;
            }

            return Math.Round(rawHealth.Value, 2);
        }

        /// <summary>
        /// Matches by substring, ignoring case, so a short key such as ANS also counts inside
        /// longer words. AnalyzeStorage only uses whether the list is empty.
        /// </summary>
        private static List<string> FindStorageIndicators(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<string>();

            return new[] { "ANS", "NAND", "NVMe", "storage", "disk", "filesystem", "ASPStorage" }
                .Where(key => raw.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An error message replaces the whole summary. Otherwise it yields text such as "Saglik
        /// %93.33. Cycle 312. Durum: Normal."
        /// </summary>
        private static string BuildBatterySummary(AppleBatteryAnalysisResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                return "Batarya verisi kisitli/okunamadi.";
            }

            var healthText = result.HealthPercent.HasValue ? $"Saglik %{result.HealthPercent:0.##}" : "Saglik yuzdesi cihazdan donmedi";
            var cycleText = result.CycleCount.HasValue ? $"Cycle {result.CycleCount}" : "Cycle kisitli";
            return $"{healthText}. {cycleText}. Durum: {result.Status}.";
        }

        /// <summary>
        /// Reports usage with at most two decimals. For example, 75 gives "Kullanim %75. Durum:
        /// Normal."
        /// </summary>
        private static string BuildStorageSummary(AppleStorageAnalysisResult result)
        {
            if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
            {
                return "Disk/NAND analizi kisitli.";
            }

            var usageText = result.UsedPercent.HasValue ? $"Kullanim %{result.UsedPercent:0.##}" : "Kullanim yuzdesi kisitli";
            return usageText + ". Durum: " + result.Status + ".";
        }
    }
}
