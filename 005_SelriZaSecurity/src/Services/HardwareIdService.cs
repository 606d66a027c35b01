/*
 * Produces a 16-hex-character machine identifier and caches it in a file under the common
 * application data folder. GetHardwareId returns the cached value when it is valid. Otherwise it
 * hashes registry and WMI identifiers (the stable form), falls back to a CPU-plus-disk hash (the
 * legacy form), and caches whichever is valid. GetHardwareIdCandidates returns every valid form so
 * that callers can match data bound to any of them. Registry, WMI and file errors are swallowed
 * and become empty values, which the validity checks then filter out.
 */
using Microsoft.Win32;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SelriZa.Security.Services;

[SupportedOSPlatform("windows")]
public class HardwareIdService
{
    /// <summary>
    /// The same folder that LicenseService uses for license.dat.
    /// </summary>
    private static readonly string HardwareFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa");
    private static readonly string HardwareIdFile = Path.Combine(HardwareFolder, "hardware-id.dat");

    /// <summary>
    /// Once an ID is cached it wins even if the hardware later changes. The machine-name fallback
    /// below is returned without being cached.
    /// </summary>
    public string GetHardwareId()
    {
        var persisted = ReadPersistedHardwareId();
        if (IsValidHardwareId(persisted))
        {
            return persisted!;
        }

        var stable = ComputeStableHardwareId();
        if (!IsValidHardwareId(stable))
        {
            // ComputeHash always yields 16 hex characters, so the legacy value is valid even when
            // both of its inputs read as empty.
            stable = ComputeLegacyHardwareId();
        }

        if (IsValidHardwareId(stable))
        {
            PersistHardwareId(stable);
            return stable;
        }

        var fallback = ComputeHash($"SelriZa|UNKNOWN|{Environment.MachineName}");
        return fallback;
    }

    public IReadOnlyList<string> GetHardwareIdCandidates()
    {
        // Order is cached, stable, legacy. Null or malformed entries are dropped, the rest are
        // uppercased, and duplicates are removed while keeping the first occurrence.
        return new[]
        {
            ReadPersistedHardwareId(),
            ComputeStableHardwareId(),
            ComputeLegacyHardwareId()
        }
        .Where(IsValidHardwareId)
        .Select(x => x!.Trim().ToUpperInvariant())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    private static string ComputeStableHardwareId()
    {
        // Labels keep the values apart in the hash, and a part that later becomes unreadable
        // changes the resulting ID.
        var parts = new List<string>
        {
            $"MachineGuid={ReadMachineGuid()}",
            $"SystemUuid={ReadWmiValue("Win32_ComputerSystemProduct", "UUID")}",
            $"BiosSerial={ReadWmiValue("Win32_BIOS", "SerialNumber")}",
            $"BaseBoardSerial={ReadWmiValue("Win32_BaseBoard", "SerialNumber")}",
            $"CpuId={ReadWmiValue("Win32_Processor", "ProcessorId")}",
            $"SystemDiskSerial={ReadSystemDiskSerial()}"
        }.Select(NormalizeFingerprintPart).ToList();

        var usableParts = parts.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        // At least two usable identifiers are required; otherwise the empty string sends
        // GetHardwareId to the legacy form.
        if (usableParts.Count < 2)
        {
            return string.Empty;
        }

        return ComputeHash("SelriZa|HWV2|" + string.Join("|", usableParts));
    }

    private static string ComputeLegacyHardwareId()
    {
        string cpu = ReadWmiValue("Win32_Processor", "ProcessorId");
        string disk = ReadFirstPhysicalMediaSerial();
        // Always hashes, even if both reads fail; the input is then just "-".
        return ComputeHash($"{cpu}-{disk}");
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the first usable value across all instances, so on a machine with several processors
    /// the first one reported is used.
    /// </summary>
    private static string ReadWmiValue(string className, string propertyName)
    {
        try
        {
            // Class and property names go straight into the WQL text; the callers shown pass only
            // constants.
            using var searcher = new ManagementObjectSearcher($"select {propertyName} from {className}");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                string value = CleanIdentifier(item[propertyName]?.ToString());
                if (IsUsableIdentifier(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string ReadSystemDiskSerial()
    {
        // "C:\" is trimmed to "C:" to match the DeviceID form of Win32_LogicalDisk.
        string systemDrive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
        // Escapes backslashes and single quotes for use inside a WQL string literal.
        string escaped = systemDrive.Replace("\\", "\\\\").Replace("'", "\\'");

        try
        {
            // Two association hops: system logical disk to its partitions, then each partition to
            // its physical drive, where the first usable serial wins.
            using var diskSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{escaped}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");

            foreach (ManagementObject partition in diskSearcher.Get().Cast<ManagementObject>())
            {
                string? partitionId = partition["DeviceID"]?.ToString();
                if (string.IsNullOrWhiteSpace(partitionId))
                {
                    continue;
                }

                string escapedPartitionId = partitionId.Replace("\\", "\\\\").Replace("'", "\\'");
                using var physicalSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{escapedPartitionId}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");

                foreach (ManagementObject disk in physicalSearcher.Get().Cast<ManagementObject>())
                {
                    string value = CleanIdentifier(disk["SerialNumber"]?.ToString());
                    if (IsUsableIdentifier(value))
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
        }

        // Used when no serial was found or when a WMI query threw.
        return ReadFirstPhysicalMediaSerial();
    }

    private static string ReadFirstPhysicalMediaSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("select SerialNumber from Win32_PhysicalMedia");
            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                string value = CleanIdentifier(item["SerialNumber"]?.ToString());
                if (IsUsableIdentifier(value))
                {
                    return value;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    private static string? ReadPersistedHardwareId()
    {
        try
        {
            if (!File.Exists(HardwareIdFile))
            {
                return null;
            }

            // Returned trimmed and uppercased; the caller decides whether the text is a valid ID.
            var value = File.ReadAllText(HardwareIdFile).Trim().ToUpperInvariant();
            return value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Failures are ignored, and the ID is simply recomputed on the next call.
    /// </summary>
    private static void PersistHardwareId(string hardwareId)
    {
        try
        {
            Directory.CreateDirectory(HardwareFolder);
            File.WriteAllText(HardwareIdFile, hardwareId.Trim().ToUpperInvariant());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expects "Key=value"; an unusable value returns "", so that part is dropped. Example: "CpuId=
    /// ab  cd " becomes "CpuId=AB CD".
    /// </summary>
    private static string NormalizeFingerprintPart(string value)
    {
        var separatorIndex = value.IndexOf('=');
        if (separatorIndex < 0)
        {
            return string.Empty;
        }

        var key = value[..separatorIndex];
        var raw = CleanIdentifier(value[(separatorIndex + 1)..]);
        if (!IsUsableIdentifier(raw))
        {
            return string.Empty;
        }

        return $"{key}={raw.ToUpperInvariant()}";
    }

    private static string CleanIdentifier(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Collapses each run of whitespace into one space.
        var cleaned = Regex.Replace(value.Trim(), @"\s+", " ");
        return cleaned;
    }

    private static bool IsUsableIdentifier(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim().ToUpperInvariant();
        // Rejects placeholder strings that firmware commonly reports instead of a real serial.
        if (normalized is "0" or "NULL" or "NONE" or "UNKNOWN" or "DEFAULT STRING" or "SYSTEM SERIAL NUMBER" or "TO BE FILLED BY O.E.M." or "TO BE FILLED BY OEM")
        {
            return false;
        }

        // Also rejects values made only of zeros, dashes and spaces, such as "0000-0000".
        if (normalized.All(c => c == '0' || c == '-' || c == ' '))
        {
            return false;
        }

        return true;
    }

    private static bool IsValidHardwareId(string? hardwareId)
    {
        return !string.IsNullOrWhiteSpace(hardwareId) &&
               hardwareId.Length == 16 &&
               hardwareId.All(Uri.IsHexDigit);
    }

    private static string ComputeHash(string raw)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw ?? string.Empty));
        // Keeps the first 16 hex characters, that is the first 8 bytes of the SHA-256 digest.
        return BitConverter.ToString(bytes).Replace("-", "")[..16].ToUpperInvariant();
    }
}
