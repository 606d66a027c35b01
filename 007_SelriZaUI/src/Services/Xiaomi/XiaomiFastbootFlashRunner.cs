/*
 * Runs a prepared fastboot flash plan against one connected device and reports progress and a
 * final result. ExecuteAsync first records the plan's unselected or non-running items as skipped.
 * It then passes the request through ValidateStartGate, and only after that sends each runnable
 * item in order to the command executor, whose output lines are forwarded through ProgressChanged.
 * A successful reboot-fastboot step makes the run wait for the device to reappear with the same
 * identity; a failed step either stops the run with a resolved failure code or, for optional
 * config partitions, is turned into a skip. Every early stop goes through Fail, which finalizes
 * the shared result object and attaches a recovery guide.
 */
using System.IO;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootFlashRunner : IXiaomiFastbootFlashRunner
{
    public event EventHandler<XiaomiFastbootProgressEvent>? ProgressChanged;
    /// <summary>
    /// Matched against every parsed command of the analysis, including unselected ones, and any hit
    /// stops the run before a command executes. Because bare unlock and edl are alternatives
    /// between word boundaries, a raw command such as "fastboot oem unlock" or one containing
    /// "reboot-edl" or "unlock_critical" is rejected.
    /// </summary>
    private static readonly Regex BlockedRegex = new(@"\b(oem\s+lock|flashing\s+lock|lock_critical|unlock_critical|lock-go|fastboot\s+lock|flashing\s+unlock|oem\s+unlock|unlock|edl|reboot-edl)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Checked against stdout, stderr and the message of a failed command only for a device
    /// reported locked with factory/service mode enabled; a match turns the failure into
    /// XIAOMI_LOCKED_FASTBOOT_WRITE_DENIED instead of a per-partition failure code.
    /// </summary>
    private static readonly Regex LockedWriteDeniedRegex = new(@"(flashing\s+is\s+not\s+allowed\s+in\s+lock\s+state|not\s+allowed\s+in\s+locked\s+state|flashing\s+is\s+not\s+allowed|partition\s+flashing\s+is\s+not\s+allowed|remote:\s*flashing\s+is\s+not\s+allowed\s+for\s+critical\s+partitions)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Partitions the start gate refuses: if any runnable item names one of these after
    /// normalization, or names countrycode in raw form, the whole run is blocked before its first
    /// command.
    /// </summary>
    private static readonly HashSet<string> SkippedPartitions = new(StringComparer.OrdinalIgnoreCase) { "crlist", "crclist", "sparsecrlist", "sparsecrclist", "crc", "sparsecrc", "partition:0", "partition:1", "partition:2", "partition:3", "partition:4", "partition:5", "gpt", "gpt_both", "gpt_both0", "gpt_both1", "gpt_both2", "gpt_both3", "gpt_both4", "gpt_both5", "opcust", "opconfig", "carrier", "cota", "cust", "rescue" };
    /// <summary>
    /// A failure on one of these during the loop is recorded as SKIPPED_OPTIONAL_CONFIG and the run
    /// continues; countrycode is also matched on its raw file-style name.
    /// </summary>
    private static readonly HashSet<string> OptionalConfigPartitions = new(StringComparer.OrdinalIgnoreCase) { "opconfig", "opcust", "countrycode", "carrier", "cota" };
    /// <summary>
    /// Used only to pick the fallback failure code when the executor gives none: a failing item
    /// whose normalized partition is listed yields FAILED_CRITICAL_PARTITION, any other yields
    /// XIAOMI_EXECUTION_FAILED. Lookup ignores case, so "non-hlos" also matches.
    /// </summary>
    private static readonly HashSet<string> CriticalPartitions = new(StringComparer.OrdinalIgnoreCase) { "preloader", "preloader_a", "preloader_b", "preloader_ab", "lk", "lk_a", "lk_b", "tee", "tee_a", "tee_b", "scp", "scp_a", "scp_b", "sspm", "sspm_a", "sspm_b", "spmfw", "md1img", "md1img_a", "md1img_b", "modem", "boot", "boot_a", "boot_b", "vendor_boot", "dtbo", "vbmeta", "vbmeta_system", "vbmeta_vendor", "super", "system", "vendor", "product", "odm", "xbl", "xbl_a", "xbl_b", "xbl_config", "abl", "abl_a", "abl_b", "tz", "hyp", "devcfg", "keymaster", "cmnlib", "cmnlib64", "NON-HLOS", "dsp", "bluetooth" };
    /// <summary>
    /// Each runner creates its own executor, device scanner and guide builder, and the executor's
    /// output event is subscribed once, in the constructor.
    /// </summary>
    private readonly XiaomiFastbootCommandExecutor _executor = new();
    private readonly XiaomiFastbootDeviceService _deviceService = new();
    private readonly XiaomiFastbootRecoveryGuideService _recoveryGuide = new();

    public XiaomiFastbootFlashRunner()
    {
        // Each output line from the executor is re-raised as a progress event carrying only the
        // message, so listeners see raw fastboot output interleaved with the structured step
        // events.
        _executor.OutputReceived += (_, line) => OnProgress(new XiaomiFastbootProgressEvent { Message = line });
    }

    public async Task<XiaomiFastbootExecutionResult> ExecuteAsync(XiaomiFastbootExecutionRequest request, CancellationToken cancellationToken)
    {
        // The seed copies request and analysis data first, so even a gate failure returns a fully
        // described result.
        var result = CreateSeedResult(request);
        result.StartedAt = DateTime.Now;
        // Selected and WillRun split the plan into two disjoint lists, each ordered by Order.
        // Example: items 1 to 5 with item 2 unchecked give runnable 1, 3, 4, 5 and skipped 2.
        var runnable = request.Analysis.DryRunPlan.Where(x => x.Selected && x.WillRun).OrderBy(x => x.Order).ToList();
        var skipped = request.Analysis.DryRunPlan.Where(x => !x.Selected || !x.WillRun).OrderBy(x => x.Order).ToList();
        result.SelectedCommandCount = runnable.Count;
        result.SkippedByPolicyCount = skipped.Count;
        foreach (var item in skipped)
            result.Commands.Add(Skipped(item, "SKIPPED_BY_POLICY", "policy optional unchecked"));

        // The gate runs after the skip records are added, so a blocked run still lists what policy
        // excluded; no command reaches the executor unless the gate returns None.
        var gateCode = ValidateStartGate(request, runnable);
        if (gateCode != XiaomiFastbootFailureCode.None) return Fail(result, gateCode, BuildGateMessage(gateCode));

        var completed = 0;
        foreach (var item in runnable)
        {
            // Cancellation is checked between commands; a command already running stops early only
            // if the executor honours the token.
            cancellationToken.ThrowIfCancellationRequested();
            // CurrentIndex is one-based and names the step about to run, while CompletedCount
            // counts finished steps; for the third of five steps they are 3 and 2.
            OnProgress(new XiaomiFastbootProgressEvent { CurrentIndex = completed + 1, TotalCount = runnable.Count, CompletedCount = completed, SuccessCount = result.SuccessCount, SkippedCount = result.SkippedByPolicyCount, FailedCount = result.FailedCount, ActiveCommand = item.Action, ActivePartition = item.Partition, ActiveImage = item.Image, ActiveStatus = "RUNNING", Message = $"[{completed + 1}/{runnable.Count}] {item.Action.ToUpperInvariant()} {item.Partition} -> {item.Image}" });
            // The extra notice is only a progress message; the super image goes through the same
            // executor call as any other item.
            if (item.Action.Equals("flash", StringComparison.OrdinalIgnoreCase) && XiaomiFastbootPartitionPolicyService.NormalizePartitionName(item.Partition).Equals("super", StringComparison.OrdinalIgnoreCase))
            {
                OnProgress(new XiaomiFastbootProgressEvent { CurrentIndex = completed + 1, TotalCount = runnable.Count, CompletedCount = completed, SuccessCount = result.SuccessCount, SkippedCount = result.SkippedByPolicyCount, FailedCount = result.FailedCount, ActiveCommand = item.Action, ActivePartition = item.Partition, ActiveImage = item.Image, ActiveStatus = "RUNNING", Message = "super.img yukleniyor. Bu adim buyuk imaj nedeniyle uzun surebilir; kabloyu cikarmayin." });
            }
            var commandResult = await _executor.ExecuteAsync(item, request, cancellationToken);
            result.Commands.Add(commandResult);
            // Raw output of each executed command is appended in order, so the summary grows
            // across the run and includes the failing step.
            result.RawOutputSummary += commandResult.StdOut + commandResult.StdErr;
            if (commandResult.Success)
            {
                result.SuccessCount++;
                result.LastSuccessfulCommand = item.Action;
                result.LastSuccessfulPartition = item.Partition;
                completed++;
                OnProgress(new XiaomiFastbootProgressEvent { CompletedCount = completed, TotalCount = runnable.Count, SuccessCount = result.SuccessCount, SkippedCount = result.SkippedByPolicyCount, FailedCount = result.FailedCount, ActiveCommand = item.Action, ActivePartition = item.Partition, ActiveImage = item.Image, ActiveStatus = "OK", Message = $"[{completed}/{runnable.Count}] OK {item.Partition}" });
                // After this command the device reboots into fastbootd, so the next step must not
                // start until one matching device is seen again.
                if (item.Action.Equals("reboot-fastboot", StringComparison.OrdinalIgnoreCase))
                {
                    OnProgress(new XiaomiFastbootProgressEvent { Message = "fastbootd gecisi baslatildi" });
                    // found false means the timeout passed without a single device being seen;
                    // match false means one device appeared but its serial or product differed.
                    var reconnect = await WaitForFastbootReconnectAsync(request, cancellationToken);
                    if (!reconnect.found) return Fail(result, XiaomiFastbootFailureCode.XIAOMI_FASTBOOTD_RECONNECT_TIMEOUT, "fastbootd gecisinden sonra cihaz geri gorunmedi.");
                    if (!reconnect.match) return Fail(result, XiaomiFastbootFailureCode.XIAOMI_FASTBOOTD_DEVICE_MISMATCH, reconnect.message);
                }
            }
            else if (request.DeviceInfo.IsUnlocked == false && request.FactoryServiceModeEnabled && IsLockedWriteDenied(commandResult))
            {
                // Reached only when IsUnlocked is exactly false, not null, and factory/service
                // mode is on; NoConfirmedWriteStarted is true only if no earlier command
                // succeeded.
                result.LockedFastbootWriteDenied = true;
                result.NoConfirmedWriteStarted = result.SuccessCount == 0;
                result.FailedCount++;
                return Fail(result, XiaomiFastbootFailureCode.XIAOMI_LOCKED_FASTBOOT_WRITE_DENIED, "Cihaz factory/service modda secildi ancak fastboot yazma izni vermedi. Islem durduruldu.");
            }
            else
            {
                var normalizedPartition = XiaomiFastbootPartitionPolicyService.NormalizePartitionName(item.Partition);
                // A failing optional config write counts as a policy skip and still advances
                // completed, so progress can reach the total; the command result already added to
                // Commands is relabelled in place.
                if (IsOptionalConfigPartition(item.Partition))
                {
                    commandResult.Skipped = true;
                    commandResult.Status = "SKIPPED_OPTIONAL_CONFIG";
                    result.SkippedByPolicyCount++;
                    completed++;
                    OnProgress(new XiaomiFastbootProgressEvent { CurrentIndex = completed, TotalCount = runnable.Count, CompletedCount = completed, SuccessCount = result.SuccessCount, SkippedCount = result.SkippedByPolicyCount, FailedCount = result.FailedCount, ActiveCommand = item.Action, ActivePartition = item.Partition, ActiveImage = item.Image, ActiveStatus = "SKIPPED", Message = $"[{completed}/{runnable.Count}] SKIP {item.Partition} - optional config denied/missing" });
                    continue;
                }
                // Any other failure ends the run at this step; later items are not attempted and
                // do not appear in Commands.
                result.FailedCount++;
                var failureCode = ResolveCommandFailureCode(item, commandResult);
                return Fail(result, failureCode, BuildCommandFailureMessage(item, commandResult, failureCode));
            }
        }
        // Reached only when every runnable item either succeeded or was turned into an
        // optional-config skip.
        result.Success = true;
        result.EndedAt = DateTime.Now;
        return result;
    }

    private static XiaomiFastbootFailureCode ResolveCommandFailureCode(XiaomiFastbootPlanItem item, XiaomiFastbootCommandResult commandResult)
    {
        // Enum.TryParse without ignoreCase needs the executor's string to match a member name
        // exactly or be a numeric value; an unparsable string or None falls back to the
        // partition-based choice.
        if (Enum.TryParse<XiaomiFastbootFailureCode>(commandResult.FailureCode, out var fromCommand) && fromCommand != XiaomiFastbootFailureCode.None)
            return fromCommand;
        return IsCritical(item.Partition) ? XiaomiFastbootFailureCode.FAILED_CRITICAL_PARTITION : XiaomiFastbootFailureCode.XIAOMI_EXECUTION_FAILED;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failing one decides the code, so a script with a
    /// lock command is reported as such even when no device is connected.
    /// </summary>
    private XiaomiFastbootFailureCode ValidateStartGate(XiaomiFastbootExecutionRequest request, IReadOnlyCollection<XiaomiFastbootPlanItem> runnable)
    {
        if (request.Analysis.Commands.Any(x => BlockedRegex.IsMatch(x.RawCommand)))
            return XiaomiFastbootFailureCode.XIAOMI_LOCK_COMMAND_BLOCKED;
        if (!request.DeviceInfo.DeviceFound)
            return XiaomiFastbootFailureCode.XIAOMI_FASTBOOT_DEVICE_NOT_FOUND;
        if (request.DeviceInfo.MultipleDevicesFound)
            return XiaomiFastbootFailureCode.XIAOMI_MULTIPLE_DEVICES_FOUND;
        // IsUnlocked is compared with false, so an unknown (null) lock state passes both
        // bootloader checks.
        if (request.DeviceInfo.IsUnlocked == false && !request.FactoryServiceModeEnabled)
            return XiaomiFastbootFailureCode.XIAOMI_BOOTLOADER_LOCKED;
        if (request.DeviceInfo.IsUnlocked == false && request.FactoryServiceModeEnabled && !request.Analysis.FactoryServiceGatePass)
            return XiaomiFastbootFailureCode.XIAOMI_BOOTLOADER_LOCKED;
        // The analysis results are read as text: a BLOCKED prefix on ProductCheck, BLOCKED
        // anywhere in AntiRollbackInfo, or an anti-rollback block reason.
        if (request.Analysis.ProductCheck.StartsWith("BLOCKED", StringComparison.OrdinalIgnoreCase))
            return XiaomiFastbootFailureCode.XIAOMI_PRODUCT_MISMATCH;
        if (request.Analysis.AntiRollbackInfo.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase) || request.Analysis.BlockReason.Contains("Anti-rollback", StringComparison.OrdinalIgnoreCase))
            return XiaomiFastbootFailureCode.XIAOMI_ANTI_ROLLBACK_BLOCKED;
        // An empty runnable list and any missing critical image both yield the generic execution
        // failure, which BuildGateMessage answers with its default text.
        if (runnable.Count == 0) return XiaomiFastbootFailureCode.XIAOMI_EXECUTION_FAILED;
        if (request.Analysis.MissingCriticalImageCount > 0) return XiaomiFastbootFailureCode.XIAOMI_EXECUTION_FAILED;
        // This blocks the whole run rather than skipping the item, so a plan with a selected gpt
        // or crclist step must be changed before it can start.
        if (runnable.Any(x => IsRuntimeSkippedPartition(x.Partition)))
            return XiaomiFastbootFailureCode.XIAOMI_UNSUPPORTED_COMMAND_BLOCKED;
        return XiaomiFastbootFailureCode.None;
    }

    private async Task<(bool found, bool match, string message)> WaitForFastbootReconnectAsync(XiaomiFastbootExecutionRequest request, CancellationToken cancellationToken)
    {
        // The deadline is taken in UTC, so daylight-saving shifts of local time do not move it.
        var until = DateTime.UtcNow + request.FastbootdReconnectTimeout;
        while (DateTime.UtcNow < until)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = await _deviceService.ScanAsync(cancellationToken);
            // Scans that find no device or several devices keep polling; the first scan that finds
            // exactly one device decides the outcome.
            if (info.DeviceFound && !info.MultipleDevicesFound)
            {
                // A blank value on either side counts as a match, and the comparison ignores case,
                // so only two non-blank differing values fail: first serial abc against current
                // ABC passes, abc against xyz fails.
                var serialOk = string.IsNullOrWhiteSpace(request.DeviceInfo.Serial) || string.IsNullOrWhiteSpace(info.Serial) || request.DeviceInfo.Serial.Equals(info.Serial, StringComparison.OrdinalIgnoreCase);
                var productOk = string.IsNullOrWhiteSpace(request.DeviceInfo.Product) || string.IsNullOrWhiteSpace(info.Product) || request.DeviceInfo.Product.Equals(info.Product, StringComparison.OrdinalIgnoreCase);
                return serialOk && productOk
                    ? (true, true, "fastbootd reconnect PASS.")
                    : (true, false, $"fastbootd reconnect mismatch. First serial/product={request.DeviceInfo.Serial}/{request.DeviceInfo.Product}, current={info.Serial}/{info.Product}");
            }
            // Polls every two seconds; time spent inside ScanAsync also counts against the same
            // deadline.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        return (false, false, "fastbootd reconnect timeout.");
    }
    private XiaomiFastbootExecutionResult Fail(XiaomiFastbootExecutionResult result, XiaomiFastbootFailureCode code, string message)
    {
        result.Success = false;
        result.EndedAt = DateTime.Now;
        // Gate failures arrive with FailedCount 0, so both the result and the final event report
        // at least one failure.
        result.FailedCount = Math.Max(1, result.FailedCount);
        result.FailureCode = code;
        result.FailureMessage = message;
        // Clears the seed's default flag that no lock command was present.
        if (code == XiaomiFastbootFailureCode.XIAOMI_LOCK_COMMAND_BLOCKED)
            result.NoBootloaderLockCommand = false;
        result.RecoveryGuide = _recoveryGuide.BuildGuide(code);
        // CompletedCount in this final event is the success count, so optional-config skips are
        // not included in it.
        OnProgress(new XiaomiFastbootProgressEvent { TotalCount = result.SelectedCommandCount, CompletedCount = result.SuccessCount, FailedCount = Math.Max(1, result.FailedCount), ActiveStatus = "FAILED", LastErrorCode = code.ToString(), Message = message });
        return result;
    }
    private static string BuildCommandFailureMessage(XiaomiFastbootPlanItem item, XiaomiFastbootCommandResult commandResult, XiaomiFastbootFailureCode code)
    {
        // The tail is the last non-blank line of stderr, then of stdout, then the executor's own
        // message if both streams are blank.
        var tail = LastMeaningfulLine(commandResult.StdErr);
        if (string.IsNullOrWhiteSpace(tail))
            tail = LastMeaningfulLine(commandResult.StdOut);
        if (string.IsNullOrWhiteSpace(tail))
            tail = commandResult.Message;

        return $"FAIL {item.Partition} - {code}. Action={item.Action}, ExitCode={commandResult.ExitCode}, Fastboot={tail}";
    }

    private static string LastMeaningfulLine(string value)
    {
        // Splitting on both CR and LF with empty entries removed handles CRLF and LF output alike;
        // input with no visible text yields an empty string.
        return value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .LastOrDefault() ?? string.Empty;
    }
    /// <summary>
    /// AntiGate collapses the anti-rollback text to BLOCKED or PASS_OR_WARNING;
    /// LockedFastbootWriteAllowedUnknown starts true for a locked device in factory/service mode,
    /// and LockedFastbootWriteDenied is set later only if a write is refused.
    /// </summary>
    private static XiaomiFastbootExecutionResult CreateSeedResult(XiaomiFastbootExecutionRequest request) => new()
    {
        OperationId = request.OperationId,
        FirmwareFolder = request.FirmwareFolder,
        FlashAllBatPath = request.FlashAllBatPath,
        FastbootPath = request.FastbootPath,
        DeviceSerial = request.DeviceInfo.Serial,
        Product = request.DeviceInfo.Product,
        BootloaderState = request.DeviceInfo.BootloaderState,
        BootloaderGate = request.Analysis.BootloaderGate,
        FactoryServiceModeEnabled = request.FactoryServiceModeEnabled,
        FactoryServiceGatePass = request.Analysis.FactoryServiceGatePass,
        LockedFastbootWriteAllowedUnknown = request.DeviceInfo.IsUnlocked == false && request.FactoryServiceModeEnabled,
        LockedFastbootWriteDenied = false,
        LockCommandsBlocked = true,
        ProductGate = request.Analysis.ProductGate,
        AntiGate = request.Analysis.AntiRollbackInfo.Contains("BLOCKED", StringComparison.OrdinalIgnoreCase) ? "BLOCKED" : "PASS_OR_WARNING",
        MissingCriticalImageCount = request.Analysis.MissingCriticalImageCount,
        CurrentSlot = request.DeviceInfo.CurrentSlot,
        SlotCount = request.DeviceInfo.SlotCount,
        AntiRollback = request.DeviceInfo.Anti,
        ChipsetGuess = request.Analysis.ChipsetGuess,
        ParsedCommandCount = request.Analysis.Commands.Count,
        NoBootloaderLockCommand = true,
        BootloaderWillRemainUnlocked = true
    };
    /// <summary>
    /// Builds a record for a plan item that was not executed, carrying the item's identity, order
    /// and flags with the given status.
    /// </summary>
    private static XiaomiFastbootCommandResult Skipped(XiaomiFastbootPlanItem item, string status, string message) => new()
    {
        Order = item.Order,
        Partition = item.Partition,
        Action = item.Action,
        Image = item.Image,
        Selected = item.Selected,
        WillRun = item.WillRun,
        Skipped = true,
        Status = status,
        Message = message,
        RawCommand = item.RawCommand
    };
    private static bool IsCritical(string partition) => CriticalPartitions.Contains(XiaomiFastbootPartitionPolicyService.NormalizePartitionName(partition));
    /// <summary>
    /// countrycode is compared after stripping quotes, directories and the .img suffix, so an item
    /// written as "images/countrycode.img" is caught here as well as by the set lookup.
    /// </summary>
    private static bool IsRuntimeSkippedPartition(string partition)
    {
        if (NormalizeRawPartitionName(partition).Equals("countrycode", StringComparison.OrdinalIgnoreCase))
            return true;
        return SkippedPartitions.Contains(XiaomiFastbootPartitionPolicyService.NormalizePartitionName(partition));
    }

    private static bool IsOptionalConfigPartition(string partition)
    {
        if (NormalizeRawPartitionName(partition).Equals("countrycode", StringComparison.OrdinalIgnoreCase))
            return true;
        return OptionalConfigPartitions.Contains(XiaomiFastbootPartitionPolicyService.NormalizePartitionName(partition));
    }

    /// <summary>
    /// Example: a quoted "countrycode.img" loses its quotes, GetFileNameWithoutExtension gives
    /// countrycode, and the Replace removes any .img left inside, so a.img.bak becomes a.img and
    /// then a.
    /// </summary>
    private static string NormalizeRawPartitionName(string partition)
    {
        if (string.IsNullOrWhiteSpace(partition))
            return string.Empty;

        return Path.GetFileNameWithoutExtension(partition.Trim().Trim('"')).Replace(".img", string.Empty, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only some gate and stop codes have their own text; XIAOMI_EXECUTION_FAILED and
    /// XIAOMI_UNSUPPORTED_COMMAND_BLOCKED from the gate fall to the default message.
    /// </summary>
    private static string BuildGateMessage(XiaomiFastbootFailureCode code) => code switch
    {
        XiaomiFastbootFailureCode.XIAOMI_LOCK_COMMAND_BLOCKED => "Bu script bootloader kilitleme komutu iceriyor. SelriZa cihaz kilidini kapatmaz.",
        XiaomiFastbootFailureCode.XIAOMI_FASTBOOT_DEVICE_NOT_FOUND => "Fastboot cihaz bulunamadi. Cihazi fastboot moduna alin ve USB baglantisini kontrol edin.",
        XiaomiFastbootFailureCode.XIAOMI_MULTIPLE_DEVICES_FOUND => "Birden fazla fastboot cihaz bagli. Lutfen tek cihaz birakin.",
        XiaomiFastbootFailureCode.XIAOMI_BOOTLOADER_LOCKED => "Bootloader kilitli. Fastboot yazilim yukleme yapilamaz.",
        XiaomiFastbootFailureCode.XIAOMI_PRODUCT_MISMATCH => "Cihaz product/codename ile ROM eslesmiyor.",
        XiaomiFastbootFailureCode.XIAOMI_ANTI_ROLLBACK_BLOCKED => "Anti-rollback kontrolu blocked.",
        XiaomiFastbootFailureCode.XIAOMI_LOCKED_FASTBOOT_WRITE_DENIED => "Cihaz factory/service modda secildi ancak fastboot yazma izni vermedi. Islem durduruldu.",
        XiaomiFastbootFailureCode.XIAOMI_FASTBOOTD_DEVICE_MISMATCH => "fastbootd gecisinden sonra cihaz kimligi eslesmedi. Islem durduruldu.",
        _ => "Xiaomi fastboot runner gate kontrolu basarisiz."
    };

    /// <summary>
    /// Any one of the three texts matching is enough.
    /// </summary>
    private static bool IsLockedWriteDenied(XiaomiFastbootCommandResult result)
    {
        return LockedWriteDeniedRegex.IsMatch(result.StdOut)
               || LockedWriteDeniedRegex.IsMatch(result.StdErr)
               || LockedWriteDeniedRegex.IsMatch(result.Message);
    }
    /// <summary>
    /// Invoked synchronously on the running code's thread; with no subscriber the event is simply
    /// not raised.
    /// </summary>
    private void OnProgress(XiaomiFastbootProgressEvent e) => ProgressChanged?.Invoke(this, e);
}
