/*
 * Decides, for one command read from a fastboot flash script, whether it is selected by default,
 * how risky it is, and whether its failure should stop the run. Resolve builds two forms of the
 * partition name, one with slot and backup suffixes removed and one without. It then runs an
 * ordered chain of checks, and the first match returns. The four static sets are lookup tables
 * used by that chain, and Skipped builds every unselected result. No instance state exists, so one
 * instance can serve any number of calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootPartitionPolicyService
{
    /// <summary>
    /// Matched case-insensitively against the suffix-stripped name. Entries such as "cust",
    /// "opconfig", "opcust", the "gpt" names and the "partition:" names are caught by earlier
    /// checks in Resolve, so this set decides the rest, such as the crc lists, "carrier", "cota"
    /// and "rescue".
    /// </summary>
    private static readonly HashSet<string> DefaultSkipped = new(StringComparer.OrdinalIgnoreCase)
    {
        "crlist", "crclist", "sparsecrlist", "sparsecrclist", "crc", "sparsecrc",
        "partition:0", "partition:1", "partition:2", "partition:3", "partition:4", "partition:5",
        "gpt", "gpt_both", "gpt_both0", "gpt_both1", "gpt_both2", "gpt_both3", "gpt_both4", "gpt_both5",
        "opcust", "opconfig", "carrier", "cota", "cust", "rescue"
    };

    /// <summary>
    /// Consulted for every chipset guess, unlike the two sets below.
    /// </summary>
    private static readonly HashSet<string> CommonSelected = new(StringComparer.OrdinalIgnoreCase)
    {
        "boot", "boot_a", "boot_b", "vendor_boot", "dtbo", "vbmeta", "vbmeta_system", "vbmeta_vendor",
        "super", "system", "vendor", "product", "odm", "metadata", "misc", "recovery", "logo", "persist",
        "nvdata", "l_runtimenv2", "sysdmdb", "splloader", "trusts", "sml", "uboot", "teecfg", "fboplogo",
        "backupnv", "protect1", "protect2", "vbmeta_system_ext", "init_boot", "vm-bootsys", "countrycode"
    };

    /// <summary>
    /// Used only when chipsetGuess is "Qualcomm". With any other guess, "xbl" misses this set and
    /// falls through to the final catch-all in Resolve, which is still selected but never sets
    /// IsCritical.
    /// </summary>
    private static readonly HashSet<string> QualcommSelected = new(StringComparer.OrdinalIgnoreCase)
    {
        "xbl", "xbl_a", "xbl_b", "xbl_config", "abl", "abl_a", "abl_b", "tz", "hyp", "devcfg", "keymaster",
        "cmnlib", "cmnlib64", "modem", "modem_ab", "NON-HLOS", "dsp", "bluetooth", "imagefv", "qupfw",
        "multiimgoem", "uefisecapp", "cpucp", "shrm", "aop", "aop_config", "featenabler", "uefi",
        "spservice", "modemfirmware", "multiimgqti", "logfs", "storsec", "toolsfv", "xbl_ramdump"
    };

    /// <summary>
    /// Used only when chipsetGuess is "MTK". Otherwise a name like "preloader" reaches the
    /// catch-all, though its risk is still judged by IsBootChain only on branches that call it.
    /// </summary>
    private static readonly HashSet<string> MtkSelected = new(StringComparer.OrdinalIgnoreCase)
    {
        "preloader", "preloader_a", "preloader_b", "preloader_ab", "lk", "lk_a", "lk_b",
        "tee", "tee_a", "tee_b", "scp", "scp_a", "scp_b", "sspm", "sspm_a", "sspm_b",
        "spmfw", "md1img", "md1img_a", "md1img_b", "mcupmfw", "audio_dsp", "pi_img", "dpm",
        "cam_vpu1", "cam_vpu2", "cam_vpu3", "gz"
    };

    /// <summary>
    /// The order of checks is the policy, because an earlier rule wins over any later one.
    /// actionType is dereferenced at once, and chipsetGuess is dereferenced when the selection sets
    /// are reached, so both must be non-null. partitionName may be null or blank.
    /// </summary>
    public XiaomiFastbootPartitionPolicy Resolve(string partitionName, string actionType, string chipsetGuess, bool imageExists)
    {
        // The raw form keeps slot suffixes, so "countrycode" can be told apart from
        // "countrycode_a", which both normalize to "countrycode".
        var raw = NormalizeRawPartitionName(partitionName);
        var normalized = NormalizePartitionName(partitionName);
        // Checked before any name rule, so getvar is never selected, even when it carries a
        // partition argument.
        if (actionType.Equals("getvar", StringComparison.OrdinalIgnoreCase))
        {
            return new XiaomiFastbootPartitionPolicy
            {
                PartitionName = partitionName,
                Category = "CheckCommand",
                DefaultSelected = false,
                RiskLevel = "Low",
                Reason = "Kontrol/log komutu; flash_all yazim planinda calistirilmayacak."
            };
        }

        // A command with no partition, such as "reboot", is selected only if IsSafeNonWriteCommand
        // accepts its action. Other actions, including "set_active" with no name, are listed but
        // left unselected.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new XiaomiFastbootPartitionPolicy
            {
                PartitionName = partitionName,
                Category = "Command",
                DefaultSelected = IsSafeNonWriteCommand(actionType),
                RiskLevel = "Low",
                Reason = "Cihaz bilgisi/akisi icin komut; partition yazma komutu degil."
            };
        }

        // Runs before the name rules, so an unsupported action on a GPT name reports
        // UnsupportedCommand, not GPT.
        if (!IsSupportedPlanAction(actionType))
        {
            return Skipped(partitionName, "UnsupportedCommand", "High", "Desteklenmeyen fastboot komutu. Varsayilan calistirilmayacak.");
        }
        if (IsGpt(normalized))
        {
            return Skipped(partitionName, "GPT", "High", "Partition table / GPT alani. Varsayilan yazilmayacak.");
        }

        // Handled ahead of DefaultSkipped so that cust gets its own category and Medium risk.
        if (normalized.Equals("cust", StringComparison.OrdinalIgnoreCase))
        {
            return Skipped(partitionName, "Conditional", "Medium", IsErase(actionType) ? "Riskli/opsiyonel erase komutu; varsayilan calistirilmaz." : "cust optional/conditional partition. Varsayilan yazilmayacak.");
        }

        // Example: "countrycode.img" has the raw form "countrycode" and ends here as
        // OptionalConfig with Low risk. "countrycode_a" fails the raw test and can reach the slot
        // rule further down.
        if (normalized is "opconfig" or "opcust" || raw.Equals("countrycode", StringComparison.OrdinalIgnoreCase))
        {
            return Skipped(partitionName, "OptionalConfig", "Low", IsErase(actionType) ? "Riskli/opsiyonel erase komutu; varsayilan calistirilmaz." : "Varsayilan olarak yazdirilmayan opsiyonel/riskli partition.");
        }

        if (DefaultSkipped.Contains(normalized))
        {
            return Skipped(partitionName, "Optional/Skipped/Risky", "Medium", IsErase(actionType) ? "Riskli/opsiyonel erase komutu; varsayilan calistirilmaz." : "Varsayilan olarak yazdirilmayan opsiyonel/riskli partition.");
        }

        // Only flash needs a file. Erase and set_active continue even when imageExists is false.
        if (actionType.Equals("flash", StringComparison.OrdinalIgnoreCase) && !imageExists)
        {
            return Skipped(partitionName, "MissingImage", IsBootChain(normalized) ? "High" : "Medium", "flash_all.bat komutundaki image dosyasi images klasorunde bulunamadi.");
        }

        // Any erase that was not filtered above is selected and stops the run on failure. For
        // example, "erase xbl_a" normalizes to "xbl", which makes it High risk.
        if (IsErase(actionType))
        {
            return new XiaomiFastbootPartitionPolicy
            {
                PartitionName = partitionName,
                Category = "ScriptDrivenErase",
                DefaultSelected = true,
                StopOnFailure = true,
                RiskLevel = IsBootChain(normalized) ? "High" : "Medium",
                Reason = "flash_all.bat icindeki erase komutu."
            };
        }

        // Reached only for slot-suffixed forms such as "countrycode_b", because the bare name was
        // already skipped at the OptionalConfig check.
        if (normalized.Equals("countrycode", StringComparison.OrdinalIgnoreCase) && !raw.Equals("countrycode", StringComparison.OrdinalIgnoreCase))
        {
            return new XiaomiFastbootPartitionPolicy
            {
                PartitionName = partitionName,
                Category = "AutoSelectedFromFlashAll",
                DefaultSelected = true,
                StopOnFailure = true,
                RiskLevel = "Medium",
                Reason = "flash_all.bat icindeki Qualcomm firmware komutu; countrycode slot partition oldugu icin secildi."
            };
        }

        if (normalized.Equals("userdata", StringComparison.OrdinalIgnoreCase))
        {
            return new XiaomiFastbootPartitionPolicy { PartitionName = partitionName, Category = "DataWipe", DefaultSelected = true, StopOnFailure = true, RiskLevel = "High", Reason = "flash_all.bat clean-all akisi; kullanici verileri silinebilir." };
        }
        // Unlike userdata, a failed cache command does not stop the run.
        if (normalized.Equals("cache", StringComparison.OrdinalIgnoreCase))
        {
            return new XiaomiFastbootPartitionPolicy { PartitionName = partitionName, Category = "CleanAll", DefaultSelected = true, StopOnFailure = false, RiskLevel = "Medium", Reason = "flash_all.bat clean-all akisi." };
        }

        // Because && binds tighter than ||, each chipset list applies only together with its own
        // guess.
        if (CommonSelected.Contains(normalized)
            || chipsetGuess.Equals("Qualcomm", StringComparison.OrdinalIgnoreCase) && QualcommSelected.Contains(normalized)
            || chipsetGuess.Equals("MTK", StringComparison.OrdinalIgnoreCase) && MtkSelected.Contains(normalized))
        {
            return new XiaomiFastbootPartitionPolicy
            {
                PartitionName = partitionName,
                Category = IsBootChain(normalized) ? "Critical" : "Firmware",
                DefaultSelected = true,
                IsCritical = IsBootChain(normalized),
                StopOnFailure = true,
                RiskLevel = IsBootChain(normalized) ? "High" : "Medium",
                Reason = "flash_all.bat icindeki normal firmware komutu; acik skip/block listesinde degil."
            };
        }

        // Catch-all for names in no list: still selected, and a missing image may be skipped, but
        // a denied write may not.
        return new XiaomiFastbootPartitionPolicy
        {
            PartitionName = partitionName,
            Category = "AutoSelectedFromFlashAll",
            DefaultSelected = true,
            IsOptional = false,
            CanSkipIfMissing = true,
            CanSkipIfDenied = false,
            StopOnFailure = true,
            RiskLevel = "Medium",
            Reason = "flash_all.bat icindeki normal firmware komutu; acik skip/block listesinde degil."
        };
    }

    /// <summary>
    /// Every skipped result is unselected, marked optional, skippable when missing or denied, and
    /// never stops the run.
    /// </summary>
    private static XiaomiFastbootPartitionPolicy Skipped(string partitionName, string category, string risk, string reason)
    {
        return new XiaomiFastbootPartitionPolicy
        {
            PartitionName = partitionName,
            Category = category,
            DefaultSelected = false,
            IsOptional = true,
            CanSkipIfMissing = true,
            CanSkipIfDenied = true,
            StopOnFailure = false,
            RiskLevel = risk,
            Reason = reason
        };
    }

    private static bool IsSafeNonWriteCommand(string actionType)
    {
        return actionType.Equals("getvar", StringComparison.OrdinalIgnoreCase)
               || actionType.Equals("reboot", StringComparison.OrdinalIgnoreCase)
               || actionType.Equals("reboot-bootloader", StringComparison.OrdinalIgnoreCase)
               || actionType.Equals("reboot-fastboot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// set_active is accepted for planning but is not counted as a safe non-write command, so with
    /// an empty name it stays unselected.
    /// </summary>
    private static bool IsSupportedPlanAction(string actionType)
    {
        return actionType.Equals("flash", StringComparison.OrdinalIgnoreCase)
               || actionType.Equals("erase", StringComparison.OrdinalIgnoreCase)
               || IsSafeNonWriteCommand(actionType)
               || actionType.Equals("set_active", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsErase(string actionType) => actionType.Equals("erase", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Prefix tests, so "partition:3", "gpt_both0" and any other name starting with "gpt" all
    /// match.
    /// </summary>
    private static bool IsGpt(string partitionName) => partitionName.StartsWith("partition:", StringComparison.OrdinalIgnoreCase) || partitionName.StartsWith("gpt", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Called with the normalized name, so "abl_b" arrives as "abl", and "xbl_config" counts
    /// through the "xbl" prefix. "tzbak" becomes "tz" before this exact test.
    /// </summary>
    private static bool IsBootChain(string partitionName) =>
        partitionName.Contains("preloader", StringComparison.OrdinalIgnoreCase)
        || partitionName.StartsWith("xbl", StringComparison.OrdinalIgnoreCase)
        || partitionName.StartsWith("abl", StringComparison.OrdinalIgnoreCase)
        || partitionName is "tz" or "hyp" or "devcfg" or "lk" or "tee";

    /// <summary>
    /// Example: "\"images/boot_a.img\"" loses its quotes and folder, becomes "boot_a" and then
    /// "boot". Blank input gives an empty string, which Resolve treats as a command with no
    /// partition.
    /// </summary>
    public static string NormalizePartitionName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var token = Path.GetFileNameWithoutExtension(value.Trim().Trim('"')).Trim();
        token = token.Replace(".img", string.Empty, StringComparison.OrdinalIgnoreCase);
        // "partition:" names are returned as they are, skipping the suffix and backup handling.
        if (token.StartsWith("partition:", StringComparison.OrdinalIgnoreCase)) return token;
        // "_ab" is tried first, so "modem_ab" becomes "modem". If "_b" ran first, the result would
        // be "modem_a". The length test keeps a bare "_a" unchanged.
        foreach (var suffix in new[] { "_ab", "_a", "_b" })
        {
            if (token.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && token.Length > suffix.Length)
                return token[..^suffix.Length];
        }
        // Only exact names match, and the last three characters are dropped, so "xblbak" becomes
        // "xbl". A slotted "ablbak_a" already returned "ablbak" from the loop above and never gets
        // here.
        foreach (var backup in new[] { "xbl_configbak", "keymasterbak", "devcfgbak", "ablbak", "xblbak", "tzbak", "hypbak" })
        {
            if (token.Equals(backup, StringComparison.OrdinalIgnoreCase)) return backup[..^3];
        }
        return token;
    }

    /// <summary>
    /// Same cleanup as NormalizePartitionName without the slot and backup steps, so "countrycode_a"
    /// stays as it is.
    /// </summary>
    private static string NormalizeRawPartitionName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return Path.GetFileNameWithoutExtension(value.Trim().Trim('"')).Trim().Replace(".img", string.Empty, StringComparison.OrdinalIgnoreCase);
    }
}
