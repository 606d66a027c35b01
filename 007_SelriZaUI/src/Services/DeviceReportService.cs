/*
 * Writes a device report to disk. GenerateReport builds a sectioned plain-text summary of a device
 * read result in memory, creates a Reports folder under the given backup folder, saves the text
 * there under a timestamped name and returns the full file path. AppendSection writes an
 * underlined heading for each section, and AppendValue writes a padded "label: value" row for each
 * field. Normalize turns blank values into "-". Unlike DeviceReportFormatter, it treats only null
 * or whitespace as missing, so the strings "-" and "null" are printed as they are.
 */
using System;
using System.IO;
using System.Text;
using SelriZa.Core.Models;

namespace SelriZa.UI.Services
{
    public class DeviceReportService
    {
        /// <summary>
        /// device and info must be non-null because their members are read directly. backupFolder
        /// must be a path that Path.Combine and Directory.CreateDirectory accept, and any IO
        /// exception from creating the folder or writing the file reaches the caller. The whole
        /// text is built before anything touches the disk.
        /// </summary>
        public string GenerateReport(DeviceInfo device, DeviceReadInfo info, string backupFolder)
        {
            var builder = new StringBuilder();

            builder.AppendLine("===== EVVARA BACKUP DEVICE REPORT =====");
            // DateTime.Now is read here and again for the file name. If building the report
            // crosses a second boundary, the header time and the file name differ.
            builder.AppendLine("Created: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            builder.AppendLine();

            AppendSection(builder, "IDENTITY");
            AppendValue(builder, "Brand", info.Brand);
            AppendValue(builder, "Manufacturer", info.Manufacturer);
            AppendValue(builder, "Model", info.Model);
            AppendValue(builder, "Device Name", info.DeviceName);
            AppendValue(builder, "Device Code", info.DeviceCodeName);
            AppendValue(builder, "Product", info.ProductName);
            AppendValue(builder, "Serial", info.SerialNumber);
            AppendValue(builder, "Android ID", info.AndroidId);
            AppendValue(builder, "Connection", device.SelectionLabel);
            builder.AppendLine();

            AppendSection(builder, "SYSTEM");
            AppendValue(builder, "Android", info.AndroidVersion);
            AppendValue(builder, "SDK", info.SdkVersion);
            AppendValue(builder, "Build ID", info.BuildId);
            AppendValue(builder, "Build Type", info.BuildType);
            AppendValue(builder, "Build Tags", info.BuildTags);
            AppendValue(builder, "Build Date", info.BuildDateUtc);
            AppendValue(builder, "Software", info.SoftwareVersion);
            AppendValue(builder, "Security Patch", info.SecurityPatch);
            AppendValue(builder, "Timezone", info.TimeZone);
            AppendValue(builder, "Fingerprint", info.BuildFingerprint);
            builder.AppendLine();

            AppendSection(builder, "HARDWARE");
            AppendValue(builder, "CPU ABI", info.Cpu);
            AppendValue(builder, "Supported ABIs", info.SupportedAbis);
            AppendValue(builder, "SoC Manufacturer", info.SocManufacturer);
            AppendValue(builder, "SoC Model", info.SocModel);
            AppendValue(builder, "Platform", info.Platform);
            AppendValue(builder, "Board", info.Board);
            AppendValue(builder, "Hardware", info.HardwareInfo);
            AppendValue(builder, "Hardware Info", info.HardwareVersionInfo);
            AppendValue(builder, "Kernel", info.KernelVersion);
            AppendValue(builder, "Bootloader", info.BootloaderVersion);
            AppendValue(builder, "Baseband", info.BasebandVersion);
            builder.AppendLine();

            AppendSection(builder, "DISPLAY");
            AppendValue(builder, "Resolution", info.ScreenResolution);
            AppendValue(builder, "Density", info.ScreenDensity);
            AppendValue(builder, "Refresh Rate", info.ScreenRefreshRate);
            builder.AppendLine();

            AppendSection(builder, "MEMORY / STORAGE");
            AppendValue(builder, "Total RAM", info.TotalRam);
            AppendValue(builder, "Available RAM", info.AvailableRam);
            AppendValue(builder, "Total Storage", info.TotalStorage);
            AppendValue(builder, "Available Storage", info.AvailableStorage);
            AppendValue(builder, "Storage Type", info.StorageType);
            AppendValue(builder, "Storage Model", info.StorageModel);
            AppendValue(builder, "Storage Vendor", info.StorageVendor);
            AppendValue(builder, "Storage Serial", info.StorageSerial);
            AppendValue(builder, "Storage CID", info.StorageCid);
            AppendValue(builder, "Storage Bus", info.StorageBus);
            AppendValue(builder, "Storage Access", info.StorageAccessNote);
            builder.AppendLine();

            AppendSection(builder, "BATTERY");
            AppendValue(builder, "Level", info.BatteryLevel);
            AppendValue(builder, "Status", info.BatteryStatus);
            AppendValue(builder, "Health", info.BatteryHealth);
            AppendValue(builder, "Temperature", info.BatteryTemperature);
            AppendValue(builder, "Voltage", info.BatteryVoltage);
            AppendValue(builder, "Technology", info.BatteryTechnology);
            builder.AppendLine();

            AppendSection(builder, "NETWORK / SIM");
            AppendValue(builder, "Operator", info.OperatorName);
            AppendValue(builder, "Network Type", info.NetworkType);
            AppendValue(builder, "SIM State", info.SimState);
            builder.AppendLine();

            AppendSection(builder, "SECURITY");
            AppendValue(builder, "Root Access", info.RootAccess);
            AppendValue(builder, "SELinux", info.SelinuxState);
            AppendValue(builder, "Debuggable", info.DebuggableState);
            AppendValue(builder, "Verified Boot", info.VerifiedBootState);
            AppendValue(builder, "Bootloader Lock", info.BootloaderLocked);
            AppendValue(builder, "Device State", info.DeviceState);
            AppendValue(builder, "Encryption", info.CryptoState);
            builder.AppendLine();

            AppendSection(builder, "TELEPHONY");
            // IMEI values are written through Normalize only, with no special handling of a
            // "Protected" marker.
            AppendValue(builder, "IMEI 1", info.Imei1);
            AppendValue(builder, "IMEI 2", info.Imei2);
            builder.AppendLine();

            AppendSection(builder, "BACKUP");
            AppendValue(builder, "Backup Folder", backupFolder);

            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // reports share one Reports folder.
            var reportFolder = Path.Combine(backupFolder, "Reports");
            Directory.CreateDirectory(reportFolder);

            // The name has one-second resolution in yyyyMMdd_HHmmss form. Two reports made in the
            // same second get the same path, and File.WriteAllText overwrites the earlier file.
            var fileName = $"SelriZa_DeviceReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
            var filePath = Path.Combine(reportFolder, fileName);

            // Encoding.UTF8 makes File.WriteAllText put a byte-order mark at the start of the
            // file.
            File.WriteAllText(filePath, builder.ToString(), Encoding.UTF8);

            return filePath;
        }

        private static void AppendSection(StringBuilder builder, string title)
        {
            builder.AppendLine(title);
            // The underline matches the title length but is at least 8 dashes. "SYSTEM" gets 8,
            // and "MEMORY / STORAGE" gets 16.
            builder.AppendLine(new string('-', Math.Max(title.Length, 8)));
        }

        private static void AppendValue(StringBuilder builder, string label, string value)
        {
            // Labels are padded to 18 characters so the values line up. The longest label used,
            // "Available Storage", is 17 characters, so no label is longer than the padding.
            builder.AppendLine(label.PadRight(18) + ": " + Normalize(value));
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}
