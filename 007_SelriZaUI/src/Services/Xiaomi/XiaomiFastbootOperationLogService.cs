/*
 * Writes JSON log files describing a Xiaomi fastboot dry run or a device scan into one shared
 * machine-wide folder. SaveAsync takes an analysis result and optional device details, derives
 * extra counts and flags from the dry-run plan and the parsed commands, and serializes them with
 * the raw analysis fields. SaveDeviceScanAsync writes only the device details. Each method creates
 * the folder if needed, picks a timestamped file name, writes the file and returns its full path.
 * The two methods share only LogFolder and can be called in any order.
 */
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootOperationLogService
{
    /// <summary>
    /// CommonApplicationData is shared by all users of the machine, so both log kinds from every
    /// account land in this one folder.
    /// </summary>
    public string LogFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa",
        "XiaomiFastbootLogs");

    /// <summary>
    /// deviceInfo may be null when no device was queried; the device fields then fall back to empty
    /// strings, "Not checked" or false.
    /// </summary>
    public async Task<string> SaveAsync(XiaomiFastbootAnalysisResult analysis, XiaomiFastbootDeviceInfo? deviceInfo, CancellationToken cancellationToken)
    {
        // CreateDirectory does nothing if the folder already exists, so calling it on every save
        // costs little and guarantees the write below has a target.
        Directory.CreateDirectory(LogFolder);
        // The local clock, down to milliseconds, makes the name unique per save and makes files
        // sort in time order by name.
        var path = Path.Combine(LogFolder, $"xiaomi-fastboot-dryrun-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
        // The count is only kept when the chipset guess is "Qualcomm", ignoring case; any other
        // guess records 0 even if entries are selected.
        var qualcommSelectedCount = analysis.ChipsetGuess.Equals("Qualcomm", StringComparison.OrdinalIgnoreCase)
            ? analysis.DryRunPlan.Count(x => x.Selected)
            : 0;
        // Counts unselected plan entries whose partition name begins with "partition:" or "gpt",
        // ignoring case.
        var skippedPartitionTableCount = analysis.DryRunPlan.Count(x => !x.Selected
            && (x.Partition.StartsWith("partition:", StringComparison.OrdinalIgnoreCase)
                || x.Partition.StartsWith("gpt", StringComparison.OrdinalIgnoreCase)));
        // Matches by substring anywhere in the name, so an entry such as "super_crclist" is
        // counted too, provided it was not selected.
        var skippedCrcListCount = analysis.DryRunPlan.Count(x => !x.Selected
            && (x.Partition.Contains("crclist", StringComparison.OrdinalIgnoreCase)
                || x.Partition.Contains("sparsecrclist", StringComparison.OrdinalIgnoreCase)
                || x.Partition.Contains("sparsecrlist", StringComparison.OrdinalIgnoreCase)));
        // True only for a selected entry named exactly countrycode_ab; a skipped one does not
        // count.
        var countryCodeSelected = analysis.DryRunPlan.Any(x => x.Selected
            && x.Partition.Equals("countrycode_ab", StringComparison.OrdinalIgnoreCase));
        // Scans the raw parsed commands rather than the dry-run plan, so aliases are found even
        // for commands the plan drops.
        var backupPartitionAliasDetected = analysis.Commands.Any(x =>
        {
            var partition = x.Partition.Trim();
            // A name counts only when it ends in "bak" and the policy service's normalization
            // returns a different name; a "bak" name that normalizes to itself is not an alias.
            return partition.EndsWith("bak", StringComparison.OrdinalIgnoreCase)
                && !XiaomiFastbootPartitionPolicyService.NormalizePartitionName(partition).Equals(partition, StringComparison.OrdinalIgnoreCase);
        });
        // Property names become the JSON keys as written; several values appear under two keys,
        // and formalProductFlashGatePass is true only when the device reports locked and factory
        // service mode is on.
        var item = new
        {
            firmwareFolder = analysis.FirmwareFolder,
            flashAllBat = analysis.FlashAllBatPath,
            firmwareIdentity = analysis.FirmwareFolder,
            flashScript = analysis.FlashAllBatPath,
            fastbootPath = deviceInfo?.FastbootPath ?? string.Empty,
            fastbootVersion = deviceInfo?.FastbootVersion ?? string.Empty,
            deviceFound = deviceInfo?.DeviceFound == true,
            serial = deviceInfo?.Serial ?? string.Empty,
            product = deviceInfo?.Product ?? string.Empty,
            bootloader = deviceInfo?.BootloaderState ?? "Not checked",
            currentSlot = deviceInfo?.CurrentSlot ?? string.Empty,
            slotCount = deviceInfo?.SlotCount ?? string.Empty,
            anti = deviceInfo?.Anti ?? string.Empty,
            rawGetvarSummary = deviceInfo?.RawGetvarSummary ?? string.Empty,
            rawCommandCount = analysis.Commands.Count,
            autoSelectedCount = analysis.AutoSelectedCount,
            autoSkippedCount = analysis.AutoSkippedCount,
            missingImages = analysis.MissingImageCount,
            willRunCount = analysis.AutoSelectedCount,
            skippedCount = analysis.AutoSkippedCount,
            blockedCount = analysis.BlockedCount,
            reportedActionableCount = analysis.WillRunCount,
            missingCritical = analysis.MissingCriticalImageCount,
            parsedEraseCommandCount = analysis.ParsedEraseCommandCount,
            selectedEraseCommandCount = analysis.SelectedEraseCommandCount,
            skippedEraseCommandCount = analysis.SkippedEraseCommandCount,
            eraseCommandsAreScriptDriven = analysis.EraseCommandsAreScriptDriven,
            generatedEraseCommands = analysis.GeneratedEraseCommands,
            qualcommSelectedCount,
            skippedPartitionTableCount,
            skippedCrcListCount,
            countryCodeSelected,
            backupPartitionAliasDetected,
            factoryServiceModeEnabled = analysis.FactoryServiceModeEnabled,
            factoryServiceGatePass = analysis.FactoryServiceGatePass,
            formalProductFlashGatePass = deviceInfo?.IsUnlocked == false && analysis.FactoryServiceModeEnabled,
            realFlashAttempted = false,
            dryRunOnly = true,
            simulatedOnly = true,
            skippedPartitions = analysis.DryRunPlan.Where(x => !x.Selected).Select(x => x.Partition).Distinct(StringComparer.OrdinalIgnoreCase),
            selectedPartitions = analysis.DryRunPlan.Where(x => x.Selected).Select(x => x.Partition).Distinct(StringComparer.OrdinalIgnoreCase),
            gateBlockedReason = analysis.GateBlockedReason,
            productCheckBlocked = analysis.ProductCheck.StartsWith("BLOCKED", StringComparison.OrdinalIgnoreCase),
            bootloaderLocked = deviceInfo?.IsUnlocked == false,
            chipsetGuess = analysis.ChipsetGuess,
            lockCommandDetected = analysis.LockCommandDetected,
            productCheck = analysis.ProductCheck,
            bootloaderGate = analysis.BootloaderGate,
            productGate = analysis.ProductGate,
            unlockedState = deviceInfo?.UnlockedState ?? "Not checked",
            antiRollbackInfo = analysis.AntiRollbackInfo,
            policySummary = analysis.DryRunPlan
                .GroupBy(x => new { x.Policy, x.Risk, x.Type })
                .Select(x => new { x.Key.Policy, x.Key.Risk, x.Key.Type, Count = x.Count() }),
            dryRunPlan = analysis.DryRunPlan,
            warnings = analysis.Warnings
        };
        // The token only cancels the file write, not the counting above; an existing file with the
        // same name would be replaced.
        await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(item, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return path;
    }

    public async Task<string> SaveDeviceScanAsync(XiaomiFastbootDeviceInfo deviceInfo, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(LogFolder);
        var path = Path.Combine(LogFolder, $"xiaomi-fastboot-device-scan-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
        // Unlike the dry-run log, this one adds the raw device info and message, and reads
        // deviceInfo without null fallbacks.
        var result = new
        {
            fastbootPath = deviceInfo.FastbootPath,
            fastbootVersion = deviceInfo.FastbootVersion,
            deviceFound = deviceInfo.DeviceFound,
            serial = deviceInfo.Serial,
            product = deviceInfo.Product,
            bootloader = deviceInfo.BootloaderState,
            currentSlot = deviceInfo.CurrentSlot,
            slotCount = deviceInfo.SlotCount,
            anti = deviceInfo.Anti,
            rawGetvarSummary = deviceInfo.RawGetvarSummary,
            rawDeviceInfo = deviceInfo.RawDeviceInfo,
            warnings = deviceInfo.Warnings,
            message = deviceInfo.Message
        };
        // Uses the same indented serialization and folder as SaveAsync, so both log kinds can be
        // read side by side.
        await File.WriteAllTextAsync(path, System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return path;
    }
}
