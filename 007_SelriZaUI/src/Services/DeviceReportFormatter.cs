/*
 * Turns a device read result and a storage chip identity result into display text: short one-line
 * summaries for CPU, RAM, storage, display and battery, plus a sectioned multi-line log report.
 * Nearly every value passes through FirstVisibleValue, which treats null, blank, "-" and a literal
 * "null" as missing and returns "-" in their place. Callers and the methods here therefore compare
 * against "-" to test for absence. The overview builders pick values with FirstVisibleValue and
 * join the remaining ones with JoinOverviewParts or a " / " separator, so missing pieces drop out
 * instead of leaving empty slots. The class holds no state, so its methods can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services
{
    internal static class DeviceReportFormatter
    {
        /// <summary>
        /// Drops null, blank and "-" entries, trims the rest and removes duplicates that differ
        /// only in case, then joins what is left with " / ". If nothing is left it returns "-". For
        /// (" 8 ", "8", "-", "2.4 GHz") the result is "8 / 2.4 GHz". Unlike FirstVisibleValue, a
        /// literal "null" string is kept.
        /// </summary>
        internal static string JoinOverviewParts(params string[] values)
        {
            var parts = values
                .Where(value => !string.IsNullOrWhiteSpace(value) && value.Trim() != "-")
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return parts.Count == 0 ? "-" : string.Join(" / ", parts);
        }

        /// <summary>
        /// The name is the first visible value of CpuModel, SocModel, Platform, HardwareInfo and
        /// Cpu, in that priority. Core count and max frequency form a second part. The four
        /// branches below avoid a dangling separator when either half is "-". Example: CpuModel
        /// blank, SocModel "X100", cores "8" and frequency "2.84 GHz" give "X100 / 8 / 2.84 GHz".
        /// </summary>
        internal static string BuildCpuOverview(DeviceReadInfo info)
        {
            var cpuName = FirstVisibleValue(info.CpuModel, info.SocModel, info.Platform, info.HardwareInfo, info.Cpu);
            var cpuExtra = JoinOverviewParts(info.CpuCores, info.CpuMaxFrequency);

            if (cpuName == "-" && cpuExtra == "-")
            {
                return "-";
            }

            // Only the core and frequency half is present, so it is returned with no leading
            // separator.
            if (cpuName == "-")
            {
                return cpuExtra;
            }

            if (cpuExtra == "-")
            {
                return cpuName;
            }

            return cpuName + " / " + cpuExtra;
        }

        /// <summary>
        /// Combines total and free RAM, with the free value carrying a "boş"/"Boş" label. Example:
        /// total "8 GB" and available "3 GB" give "8 GB / boş 3 GB". A missing total gives "Boş 3
        /// GB", and a total alone gives "8 GB".
        /// </summary>
        internal static string BuildRamOverview(DeviceReadInfo info)
        {
            var total = FirstVisibleValue(info.TotalRam);
            var available = FirstVisibleValue(info.AvailableRam);

            if (total == "-" && available == "-")
            {
                return "-";
            }

            if (available == "-")
            {
                return total;
            }

            if (total == "-")
            {
                return "Boş " + available;
            }

            return total + " / boş " + available;
        }

        /// <summary>
        /// The type label prefers StorageType and falls back to StorageBus. Capacity follows the
        /// same four-way rule as BuildRamOverview, and JoinOverviewParts then drops whichever part
        /// is "-". Example: type "UFS", total "128 GB" and available "40 GB" give "UFS / 128 GB /
        /// boş 40 GB".
        /// </summary>
        internal static string BuildStorageOverview(DeviceReadInfo info)
        {
            var total = FirstVisibleValue(info.TotalStorage);
            var available = FirstVisibleValue(info.AvailableStorage);
            var type = FirstVisibleValue(info.StorageType, info.StorageBus);

            // The outer test branches on total and the inner one on available. The result is "-",
            // "Boş x", the total alone, or "total / boş x".
            var capacity = total == "-"
                ? available == "-" ? "-" : "Boş " + available
                : available == "-" ? total : total + " / boş " + available;

            return JoinOverviewParts(type, capacity);
        }

        internal static string BuildDisplayOverview(DeviceReadInfo info)
        {
            // JoinOverviewParts also collapses the two values into one when they are the same text
            // ignoring case.
            return JoinOverviewParts(info.ScreenResolution, info.ScreenDensity);
        }

        internal static string BuildBatteryThermalOverview(DeviceReadInfo info)
        {
            // Output order is temperature, voltage, then technology, and any missing value drops
            // out. "-" comes back only when all three are missing.
            return JoinOverviewParts(info.BatteryTemperature, info.BatteryVoltage, info.BatteryTechnology);
        }

        /// <summary>
        /// Builds the full log text: fixed section headers, then one padded "label : value" row per
        /// field via FormatReportLine. Missing fields show "-" instead of disappearing, so every
        /// report has the same rows. selectedDevice, info and storageIdentity are dereferenced
        /// directly and must not be null. A blank reportPath prints as "-".
        /// </summary>
        internal static string BuildDeviceReportLogText(
            DeviceInfo selectedDevice,
            DeviceReadInfo info,
            StorageIdentityResult storageIdentity,
            string reportPath)
        {
            var builder = new StringBuilder();

            builder.AppendLine("===== DEVICE REPORT =====");
            builder.AppendLine();

            builder.AppendLine("--- KIMLIK ---");
            builder.Append(FormatReportLine("Marka", info.Brand));
            // Manufacturer falls back to Brand, so both rows show the same text when only Brand
            // was read.
            builder.Append(FormatReportLine("Uretici", FirstVisibleValue(info.Manufacturer, info.Brand)));
            builder.Append(FormatReportLine("Model", info.Model));
            builder.Append(FormatReportLine("Cihaz Adi", info.DeviceName));
            builder.Append(FormatReportLine("Kod Adi", info.DeviceCodeName));
            builder.Append(FormatReportLine("Urun", info.ProductName));
            builder.Append(FormatReportLine("Seri No", info.SerialNumber));
            builder.Append(FormatReportLine("Android ID", info.AndroidId));
            builder.Append(FormatReportLine("Baglanti", selectedDevice.SelectionLabel));
            builder.AppendLine();

            builder.AppendLine("--- SISTEM ---");
            builder.Append(FormatReportLine("Android", info.AndroidVersion));
            builder.Append(FormatReportLine("SDK", info.SdkVersion));
            builder.Append(FormatReportLine("Build ID", info.BuildId));
            builder.Append(FormatReportLine("Build Type", info.BuildType));
            builder.Append(FormatReportLine("Build Tags", info.BuildTags));
            builder.Append(FormatReportLine("Build Tarihi", info.BuildDateUtc));
            builder.Append(FormatReportLine("Yazilim", info.SoftwareVersion));
            builder.Append(FormatReportLine("Security Patch", info.SecurityPatch));
            builder.Append(FormatReportLine("Saat Dilimi", info.TimeZone));
            builder.Append(FormatReportLine("Fingerprint", info.BuildFingerprint));
            builder.AppendLine();

            builder.AppendLine("--- DONANIM ---");
            builder.Append(FormatReportLine("CPU ABI", info.Cpu));
            builder.Append(FormatReportLine("CPU Model", info.CpuModel));
            builder.Append(FormatReportLine("CPU Cekirdek", info.CpuCores));
            builder.Append(FormatReportLine("CPU Max Frekans", info.CpuMaxFrequency));
            builder.Append(FormatReportLine("Desteklenen ABI", info.SupportedAbis));
            builder.Append(FormatReportLine("SoC Uretici", info.SocManufacturer));
            builder.Append(FormatReportLine("SoC Model", info.SocModel));
            builder.Append(FormatReportLine("Platform", info.Platform));
            builder.Append(FormatReportLine("Board", info.Board));
            builder.Append(FormatReportLine("Hardware", info.HardwareInfo));
            builder.Append(FormatReportLine("Hardware Info", info.HardwareVersionInfo));
            builder.Append(FormatReportLine("Kernel", info.KernelVersion));
            builder.Append(FormatReportLine("Bootloader", info.BootloaderVersion));
            builder.Append(FormatReportLine("Baseband", info.BasebandVersion));
            builder.AppendLine();

            builder.AppendLine("--- EKRAN ---");
            builder.Append(FormatReportLine("Cozunurluk", info.ScreenResolution));
            builder.Append(FormatReportLine("Yogunluk", info.ScreenDensity));
            builder.Append(FormatReportLine("Yenileme", info.ScreenRefreshRate));
            builder.AppendLine();

            builder.AppendLine("--- BELLEK / DEPOLAMA ---");
            builder.Append(FormatReportLine("Toplam RAM", info.TotalRam));
            builder.Append(FormatReportLine("Bos RAM", info.AvailableRam));
            builder.Append(FormatReportLine("Toplam Alan", info.TotalStorage));
            builder.Append(FormatReportLine("Bos Alan", info.AvailableStorage));
            builder.Append(FormatReportLine("Depolama Tipi", info.StorageType));
            builder.Append(FormatReportLine("Depolama Model", info.StorageModel));
            builder.Append(FormatReportLine("Depolama Uretici", info.StorageVendor));
            builder.Append(FormatReportLine("Depolama Seri", info.StorageSerial));
            builder.Append(FormatReportLine("Depolama CID", info.StorageCid));
            builder.Append(FormatReportLine("Depolama Bus", info.StorageBus));
            builder.Append(FormatReportLine("Depolama Erisim", info.StorageAccessNote));
            builder.AppendLine();

            builder.AppendLine("--- DEPOLAMA CHIP IDENTITY ---");
            // StorageType, RiskLevel and ReadStatus are turned into text with ToString, and
            // FormatReportLine then applies its usual missing-value check to that text.
            builder.Append(FormatReportLine("Storage Type", storageIdentity.StorageType.ToString()));
            builder.Append(FormatReportLine("Chip Marka", storageIdentity.Vendor));
            builder.Append(FormatReportLine("Chip Model", FirstVisibleValue(storageIdentity.Model, storageIdentity.ProductName)));
            builder.Append(FormatReportLine("Seri Kod", storageIdentity.Serial));
            builder.Append(FormatReportLine("Rev/Firmware", FirstVisibleValue(storageIdentity.Revision, storageIdentity.FirmwareVersion)));
            builder.Append(FormatReportLine("Health", storageIdentity.HealthStatus));
            // The nullable read-only and write-protect flags print as "Evet", "Hayir" or "Unknown"
            // via FormatNullableBool.
            builder.Append(FormatReportLine("ReadOnly", FormatNullableBool(storageIdentity.IsReadOnly)));
            builder.Append(FormatReportLine("WriteProtect", FormatNullableBool(storageIdentity.IsWriteProtected)));
            builder.Append(FormatReportLine("Risk", storageIdentity.RiskLevel.ToString()));
            builder.Append(FormatReportLine("Risk Mesaji", storageIdentity.RiskMessage));
            builder.Append(FormatReportLine("Okuma Durumu", storageIdentity.ReadStatus.ToString()));
            builder.Append(FormatReportLine("Kaynak", storageIdentity.Source));
            builder.AppendLine();

            builder.AppendLine("--- BATARYA ---");
            builder.Append(FormatReportLine("Seviye", info.BatteryLevel));
            builder.Append(FormatReportLine("Durum", info.BatteryStatus));
            builder.Append(FormatReportLine("Saglik", info.BatteryHealth));
            builder.Append(FormatReportLine("Sicaklik", info.BatteryTemperature));
            builder.Append(FormatReportLine("Voltaj", info.BatteryVoltage));
            builder.Append(FormatReportLine("Teknoloji", info.BatteryTechnology));
            builder.AppendLine();

            builder.AppendLine("--- AG / SIM ---");
            builder.Append(FormatReportLine("Operator", info.OperatorName));
            builder.Append(FormatReportLine("Ag Tipi", info.NetworkType));
            builder.Append(FormatReportLine("SIM Durumu", info.SimState));
            builder.AppendLine();

            builder.AppendLine("--- GUVENLIK ---");
            builder.Append(FormatReportLine("Root", info.RootAccess));
            builder.Append(FormatReportLine("SELinux", info.SelinuxState));
            builder.Append(FormatReportLine("Debuggable", info.DebuggableState));
            builder.Append(FormatReportLine("Verified Boot", info.VerifiedBootState));
            builder.Append(FormatReportLine("Bootloader Kilit", info.BootloaderLocked));
            builder.Append(FormatReportLine("Cihaz Durumu", info.DeviceState));
            builder.Append(FormatReportLine("Sifreleme", info.CryptoState));
            builder.AppendLine();

            builder.AppendLine("--- TELEFON / ID ---");
            // IMEI values go through FormatImeiValue, so a "Protected" marker is replaced by an
            // explanatory message instead of being shown as the raw word.
            builder.Append(FormatReportLine("IMEI 1", FormatImeiValue(info.Imei1)));
            builder.Append(FormatReportLine("IMEI 2", FormatImeiValue(info.Imei2)));
            builder.Append(FormatReportLine("IMEI Kaynagi", FirstVisibleValue(info.ImeiSource)));
            builder.AppendLine();

            builder.AppendLine("--- DOSYA ---");
            // reportPath is printed as given; it is only displayed here, not opened or checked.
            builder.Append(FormatReportLine("Rapor Kaydi", reportPath));
            builder.AppendLine();

            builder.AppendLine("===== TAMAMLANDI =====");

            return builder.ToString();
        }

        internal static string FormatReportLine(string label, string value)
        {
            // Labels shorter than 16 characters are padded so the colons line up, and longer ones
            // are not cut. "SDK", for example, gets 13 trailing spaces. The row ends with a bare
            // "\n", while the AppendLine calls in BuildDeviceReportLogText write
            // Environment.NewLine, so anything splitting this text should accept both endings.
            return label.PadRight(16) + " : " + FirstVisibleValue(value) + "\n";
        }

        /// <summary>
        /// Returns the first argument that is still visible after trimming, already trimmed. Null,
        /// whitespace, "-" and "null" in any casing are skipped. With no arguments, or none
        /// visible, it returns "-", the marker the rest of this class tests against. Example:
        /// (null, " NULL ", " - ", " A1 ") gives "A1".
        /// </summary>
        internal static string FirstVisibleValue(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)
                    && !string.Equals(value.Trim(), "-", StringComparison.Ordinal)
                    && !string.Equals(value.Trim(), "null", StringComparison.OrdinalIgnoreCase))
                {
                    return value.Trim();
                }
            }

            return "-";
        }

        internal static string FormatImeiValue(string value)
        {
            // The match ignores case but happens before any trimming. So " Protected " misses this
            // branch and comes back from FirstVisibleValue as plain "Protected".
            if (string.Equals(value, "Protected", StringComparison.OrdinalIgnoreCase))
            {
                return "Android koruyor / yetki gerekli";
            }

            return FirstVisibleValue(value);
        }

        /// <summary>
        /// Lists level, status and health in that order, skipping missing ones. Unlike
        /// JoinOverviewParts, it keeps duplicates. Example: level "85", status "-" and health
        /// "Good" give "85 / Good".
        /// </summary>
        internal static string FormatBatteryIdentityValue(DeviceReadInfo info)
        {
            var level = FirstVisibleValue(info.BatteryLevel);
            var status = FirstVisibleValue(info.BatteryStatus);
            var health = FirstVisibleValue(info.BatteryHealth);

            // This early return is needed because string.Join over an empty list would give an
            // empty string rather than the "-" marker.
            if (level == "-" && status == "-" && health == "-")
            {
                return "-";
            }

            var values = new List<string>();

            if (level != "-")
            {
                values.Add(level);
            }

            if (status != "-")
            {
                values.Add(status);
            }

            if (health != "-")
            {
                values.Add(health);
            }

            return string.Join(" / ", values);
        }

        /// <summary>
        /// Example: IsReadOnly false and IsWriteProtected null give "RO=Hayir / WP=Unknown".
        /// </summary>
        internal static string BuildStorageWriteState(StorageIdentityResult result)
        {
            var ro = FormatNullableBool(result.IsReadOnly);
            var wp = FormatNullableBool(result.IsWriteProtected);

            return "RO=" + ro + " / WP=" + wp;
        }

        internal static string FormatNullableBool(bool? value)
        {
            // true maps to "Evet", false to "Hayir", and null to "Unknown".
            return value == true ? "Evet" : value == false ? "Hayir" : "Unknown";
        }
    }
}
