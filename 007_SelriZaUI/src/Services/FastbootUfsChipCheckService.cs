/*
 * Runs the fastboot executable as a child process to find one attached device and read
 * storage-chip details from its getvar variables. CheckAsync resolves the executable, lists
 * devices and stops early on zero or several, then parses the "getvar all" output into a
 * case-insensitive key map and picks values from ordered candidate key lists. If no model, vendor
 * or serial comes back, it queries a fixed list of variables one at a time and fills only fields
 * that are still empty. Each command and its output is appended to RawOutput, and every value
 * passes through IsVisible, so placeholder or error replies count as absent.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.UI.Services.Xiaomi;

namespace SelriZa.UI.Services;

public sealed class FastbootUfsChipCheckService
{
    public async Task<FastbootUfsChipCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var fastbootPath = XiaomiFastbootDeviceService.ResolveFastbootPath();
        var result = new FastbootUfsChipCheckResult { FastbootPath = fastbootPath };
        // Nothing is run when the path is empty or missing; the result still carries FastbootPath
        // so the caller can show what was tried.
        if (string.IsNullOrWhiteSpace(fastbootPath) || !File.Exists(fastbootPath))
        {
            result.Message = "fastboot.exe bulunamadi. Tools\\Fastboot paketini kontrol edin.";
            return result;
        }

        // Only the first non-placeholder line of the version output is kept, and it is not written
        // to RawOutput.
        var versionResult = await RunAsync(fastbootPath, ["--version"], cancellationToken);
        result.FastbootVersion = FirstVisibleLine(versionResult.Combined);

        var devicesResult = await RunAsync(fastbootPath, ["devices"], cancellationToken);
        result.RawOutput.AppendLine("fastboot devices");
        result.RawOutput.AppendLine(devicesResult.Combined.Trim());

        // Only stdout is scanned, and each line containing "fastboot" counts as one device, such
        // as "ABC123\tfastboot".
        var lines = devicesResult.StdOut
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Contains("fastboot", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (lines.Count == 0)
        {
            result.Message = "Fastboot cihaz bulunamadi. Cihazi fastboot moduna alip tekrar deneyin.";
            return result;
        }

        // The later getvar commands pass no serial, so with several devices connected the check
        // stops here instead of querying an ambiguous target.
        if (lines.Count > 1)
        {
            result.MultipleDevicesFound = true;
            result.Message = "Birden fazla fastboot cihaz bagli. Lutfen tek cihaz birakin.";
            return result;
        }

        result.DeviceFound = true;
        // Splitting with a null separator splits on any whitespace, so "ABC123\tfastboot" yields
        // the serial "ABC123".
        result.Serial = lines[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;

        var getvarResult = await RunAsync(fastbootPath, ["getvar", "all"], cancellationToken);
        result.RawOutput.AppendLine();
        result.RawOutput.AppendLine("fastboot getvar all");
        result.RawOutput.AppendLine(getvarResult.Combined.Trim());

        // The combined stdout and stderr text is parsed because the getvar replies may arrive on
        // either stream.
        var keys = ParseGetVars(getvarResult.Combined);
        // GetFirst tries the keys in the order given, so "product" wins over "sku" and "variant"
        // when several are present.
        result.Product = GetFirst(keys, "product", "sku", "variant");
        result.StorageType = ResolveStorageType(keys, getvarResult.Combined);
        // CleanStorageIdentity blanks controller names, bare type words and yes/no values, so
        // those never count as a model, vendor or serial.
        result.StorageModel = CleanStorageIdentity(GetFirst(keys,
            "storage-model-name", "storage_model_name", "ufs-model", "ufs_model", "ufs-product-name", "ufs_product_name", "ufs-product", "ufs_product", "ufs-name", "ufs_name",
            "storage-model", "storage_model", "storage-name", "storage_name", "emmc-name", "emmc_name", "emmc-product-name", "emmc_product_name", "emmc-model", "emmc_model",
            "memory-type", "memory_type"));
        result.StorageVendor = CleanStorageIdentity(GetFirst(keys,
            "storage-manufacturer", "storage_manufacturer", "storage-manufacturer-id", "storage_manufacturer_id", "ufs-vendor", "ufs_vendor", "ufs-manufacturer", "ufs_manufacturer", "ufs-manufacturer-id", "ufs_manufacturer_id",
            "storage-vendor", "storage_vendor", "emmc-vendor", "emmc_vendor", "emmc-manufacturer", "emmc_manufacturer"));
        result.StorageSerial = CleanStorageIdentity(GetFirst(keys,
            "ufs-serial", "ufs_serial", "ufs-serial-number", "ufs_serial_number", "storage-serial", "storage_serial", "storage-serial-number", "storage_serial_number", "emmc-serial", "emmc_serial", "emmc-serial-number", "emmc_serial_number"));
        // The super partition size is the fallback when userdata is absent; this value is stored
        // as read and is not cleaned.
        result.UserdataSize = GetFirst(keys, "partition-size:userdata", "partition-size:super", "userdata-size");
        result.Controller = GetFirst(keys, "boot-device", "bootdevice", "storage-controller", "controller");

        // The per-variable fallback runs only when getvar all produced none of the three identity
        // fields.
        var hasStorageIdentity = IsVisible(result.StorageModel) || IsVisible(result.StorageVendor) || IsVisible(result.StorageSerial);
        if (!hasStorageIdentity)
        {
            await ReadCommonStorageVarsAsync(fastbootPath, result, cancellationToken);
        }

        // DeviceFound is always true at this point, so the completion message is always set here.
        result.Message = result.DeviceFound ? "Fastboot UFS/eMMC chip check tamamlandi." : result.Message;
        // This is recomputed after the fallback, because ReadCommonStorageVarsAsync may have
        // filled fields that were empty before.
        result.DescriptorExposed = IsVisible(result.StorageModel) ||
                                  IsVisible(result.StorageVendor) ||
                                  IsVisible(result.StorageSerial);
        result.DescriptorAccess = result.DescriptorExposed
            ? "Fastboot getvar uzerinden descriptor bilgisi okundu."
            : "Fastboot getvar bu cihazda UFS/eMMC marka-model descriptor alanlarini paylasmiyor.";
        if (!result.DescriptorExposed)
        {
            // The warning text depends on whether even the storage type could not be found.
            result.Warning = result.StorageType.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                ? "Bu cihaz fastboot uzerinden depolama tipi ve chip descriptor bilgisini expose etmiyor. Fastboot partition bilgisi chip marka/modeli vermez."
                : "Bu cihaz fastboot uzerinden UFS/eMMC marka-model descriptor bilgisini expose etmiyor. Kesin chip kodu icin firmware'in ADB sysfs descriptor alanini paylasmasi veya yetkili servis/engineering okuma yontemi gerekir.";
        }

        return result;
    }

    /// <summary>
    /// Each key starts its own fastboot process, one after another, and the reply is routed by the
    /// key's name. Vendor and manufacturer are tested first, so "storage-vendor" fills the vendor
    /// and not the model, and serial is tested second. Keys such as "variant" or
    /// "max-download-size" match no branch and are only logged. Because the first visible value
    /// wins, "storage-type" replying "UFS" is cleaned to empty by CleanStorageIdentity, which
    /// leaves the model open for a later key.
    /// </summary>
    private static async Task ReadCommonStorageVarsAsync(string fastbootPath, FastbootUfsChipCheckResult result, CancellationToken cancellationToken)
    {
        string[] speculativeVars =
        [
            "storage-type", "storage_type", "storage-model", "storage_model", "storage-model-name", "storage_model_name",
            "storage-name", "storage_name", "storage-vendor", "storage_vendor", "storage-manufacturer", "storage_manufacturer",
            "storage-serial", "storage_serial", "ufs", "ufs-info", "ufs_info", "ufs-model", "ufs_model", "ufs-name", "ufs_name", "ufs-product", "ufs_product",
            "ufs-product-name", "ufs_product_name", "ufs-vendor", "ufs_vendor", "ufs-manufacturer", "ufs_manufacturer",
            "ufs-serial", "ufs_serial", "ufs-serial-number", "ufs_serial_number", "emmc", "emmc-info", "emmc_info",
            "emmc-name", "emmc_name", "emmc-model", "emmc_model", "emmc-vendor", "emmc_vendor", "emmc-manufacturer",
            "emmc_manufacturer", "emmc-serial", "emmc_serial", "memory", "memory-type", "hw-revision", "variant",
            "max-download-size", "partition-size:userdata"
        ];

        foreach (var key in speculativeVars)
        {
            var getvarResult = await RunAsync(fastbootPath, ["getvar", key], cancellationToken);
            result.RawOutput.AppendLine();
            result.RawOutput.AppendLine("fastboot getvar " + key);
            result.RawOutput.AppendLine(getvarResult.Combined.Trim());
            var values = ParseGetVars(getvarResult.Combined);
            // The reply only counts when its line uses exactly the requested key
            // (case-insensitive).
            var value = GetFirst(values, key);
            if (!IsVisible(value))
            {
                continue;
            }

            if (key.Contains("vendor", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("manufacturer", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsVisible(result.StorageVendor))
                {
                    result.StorageVendor = CleanStorageIdentity(value);
                }
            }
            else if (key.Contains("serial", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsVisible(result.StorageSerial))
                {
                    result.StorageSerial = CleanStorageIdentity(value);
                }
            }
            else if (key.Contains("ufs", StringComparison.OrdinalIgnoreCase) ||
                     key.Contains("emmc", StringComparison.OrdinalIgnoreCase) ||
                     key.Contains("storage", StringComparison.OrdinalIgnoreCase) ||
                     key.Contains("memory", StringComparison.OrdinalIgnoreCase))
            {
                // Yes/no replies, such as "ufs: yes", are rejected so a feature flag never becomes
                // the model name.
                if (!IsVisible(result.StorageModel) && !LooksLikeBoolean(value))
                {
                    result.StorageModel = CleanStorageIdentity(value);
                }
            }

            // A userdata size is taken only if getvar all did not already supply one.
            if (!IsVisible(result.UserdataSize) && key.Equals("partition-size:userdata", StringComparison.OrdinalIgnoreCase))
            {
                result.UserdataSize = value;
            }
        }
    }

    /// <summary>
    /// A start failure (Win32Exception or InvalidOperationException) becomes exit code -1 with the
    /// message as StdErr, so it shows up in Combined and RawOutput instead of throwing.
    /// Cancellation is not caught here and propagates to the caller.
    /// </summary>
    private static async Task<FastbootCommandResult> RunAsync(string fastbootPath, IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fastbootPath,
                    WorkingDirectory = Path.GetDirectoryName(fastbootPath) ?? AppContext.BaseDirectory,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            foreach (var arg in args)
            {
                process.StartInfo.ArgumentList.Add(arg);
            }

            process.Start();
            // Both streams are drained concurrently before waiting, so a child that fills one pipe
            // buffer cannot block while the other is being read.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
            try
            {
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // The child is stopped so it does not keep running after the wait is abandoned.
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception killEx) when (killEx is Win32Exception or InvalidOperationException)
                {
                }
                // Rethrowing lets cancellation end CheckAsync instead of turning into an empty
                // result.
                throw;
            }
            // The read tasks finish once the process exits and closes its streams, so awaiting
            // them after the exit returns the full output.
            return new FastbootCommandResult(process.ExitCode, await stdoutTask, await stderrTask);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return new FastbootCommandResult(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// The pattern accepts an optional "(bootloader)" prefix and a key with no spaces or colons,
    /// plus at most one ":suffix". For example, "(bootloader) partition-size:userdata: 0x1000"
    /// gives the key "partition-size:userdata" and the value "0x1000". A line like "Finished. Total
    /// time: 0.01s" fails because the key cannot contain a space. Invisible values are skipped, and
    /// a later duplicate key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> ParseGetVars(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            var match = Regex.Match(line, "^(?:\\(bootloader\\)\\s*)?([^:\\s]+(?:\\:[^:\\s]+)?):\\s*(.+)$");
            if (!match.Success)
            {
                continue;
            }

            var key = match.Groups[1].Value.Trim();
            var value = match.Groups[2].Value.Trim();
            if (!IsVisible(value))
            {
                continue;
            }
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Explicit type variables are checked first. Otherwise the whole raw getvar text is searched,
    /// so "ufs" appearing anywhere, even in a variable name, yields "UFS". UFS is checked before
    /// MMC, so text mentioning both resolves to "UFS".
    /// </summary>
    private static string ResolveStorageType(Dictionary<string, string> keys, string raw)
    {
        var direct = GetFirst(keys, "storage-type", "storage_type", "memory-type", "memory_type");
        if (IsVisible(direct))
        {
            if (direct.Contains("ufs", StringComparison.OrdinalIgnoreCase)) return "UFS";
            if (direct.Contains("emmc", StringComparison.OrdinalIgnoreCase) || direct.Contains("mmc", StringComparison.OrdinalIgnoreCase)) return "eMMC";
            // An explicit value that names neither UFS nor MMC is returned unchanged.
            return direct;
        }
        if (raw.Contains("ufs", StringComparison.OrdinalIgnoreCase)) return "UFS";
        if (raw.Contains("emmc", StringComparison.OrdinalIgnoreCase) || raw.Contains("mmc", StringComparison.OrdinalIgnoreCase)) return "eMMC";
        return "Unknown";
    }

    /// <summary>
    /// Returns the trimmed value of the first listed key whose value is visible, or an empty string
    /// if none is.
    /// </summary>
    private static string GetFirst(Dictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values.TryGetValue(key, out var value) && IsVisible(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// NUL characters are removed and whitespace runs are collapsed before the generic check, and
    /// edge dashes and quotes are trimmed afterwards. For example, "\"ABC  123-\"" becomes "ABC
    /// 123".
    /// </summary>
    private static string CleanStorageIdentity(string? value)
    {
        if (!IsVisible(value))
        {
            return string.Empty;
        }

        var cleaned = value!
            .Replace("\0", string.Empty)
            .Trim();
        cleaned = Regex.Replace(cleaned, "\\s+", " ");
        if (LooksLikeControllerOrGeneric(cleaned) || LooksLikeBoolean(cleaned))
        {
            return string.Empty;
        }
        return cleaned.Trim('-', ' ', '"', '\'');
    }

    /// <summary>
    /// Names containing host or controller markers are rejected anywhere in the string, while bare
    /// type words are rejected only as exact matches.
    /// </summary>
    private static bool LooksLikeControllerOrGeneric(string value)
    {
        if (!IsVisible(value))
        {
            return false;
        }

        return value.Contains("ufshc", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ufs-host", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ufs_host", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("controller", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("ufs", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("emmc", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("mmc", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("scsi", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first trimmed line that passes IsVisible, or an empty string.
    /// </summary>
    private static string FirstVisibleLine(string value)
    {
        return value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .FirstOrDefault(IsVisible) ?? string.Empty;
    }

    /// <summary>
    /// Besides blank text, an exact "-", "unknown" or "FAILED" counts as absent, and so does any
    /// text containing "not found" or "unknown variable", such as "FAILED (remote: 'Variable not
    /// found')".
    /// </summary>
    private static bool IsVisible(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return trimmed != "-" &&
               !trimmed.Equals("unknown", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.Equals("FAILED", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.Contains("not found", StringComparison.OrdinalIgnoreCase) &&
               !trimmed.Contains("unknown variable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches whole values only, case-insensitively, so "yes" is rejected but "yes-ufs" is not.
    /// </summary>
    private static bool LooksLikeBoolean(string value)
    {
        return value.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("no", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record FastbootCommandResult(int ExitCode, string StdOut, string StdErr)
    {
        /// <summary>
        /// The newline keeps the last stdout line and the first stderr line from joining into one
        /// line before they are split.
        /// </summary>
        public string Combined => StdOut + "\n" + StdErr;
    }
}

/// <summary>
/// The string properties start as empty, or "Unknown" for StorageType, so callers never see null.
/// RawOutput is a single builder that collects the log of every command in the order the commands
/// ran.
/// </summary>
public sealed class FastbootUfsChipCheckResult
{
    public bool DeviceFound { get; set; }
    public bool MultipleDevicesFound { get; set; }
    public bool DescriptorExposed { get; set; }
    public string FastbootPath { get; set; } = string.Empty;
    public string FastbootVersion { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string StorageType { get; set; } = "Unknown";
    public string StorageModel { get; set; } = string.Empty;
    public string StorageVendor { get; set; } = string.Empty;
    public string StorageSerial { get; set; } = string.Empty;
    public string DescriptorAccess { get; set; } = string.Empty;
    public string Controller { get; set; } = string.Empty;
    public string UserdataSize { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Warning { get; set; } = string.Empty;
    public StringBuilder RawOutput { get; } = new();
}
