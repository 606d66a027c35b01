/*
 * Inspects a firmware folder that holds flash_all.bat and an images folder, and builds a dry-run
 * flashing plan with gates that can stop it. Analyze first checks the folder layout, lists the
 * images and guesses the chipset from their names. It then reads the script once and passes the
 * same text to product extraction, anti-rollback extraction, parsing into ordered fastboot
 * commands, and plan building through the partition policy service. The gate steps mark the result
 * blocked and clear WillRun on selected plan items. All findings collect on one
 * XiaomiFastbootAnalysisResult, and later steps read fields that earlier ones wrote, so the call
 * order in Analyze matters.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Xiaomi;

namespace SelriZa.UI.Services.Xiaomi;

public sealed class XiaomiFastbootAnalyzerService
{
    /// <summary>
    /// Gives each parsed command its category, risk, reason and default selection. It is used only
    /// from BuildPlan, which is why BuildPlan is an instance method.
    /// </summary>
    private readonly XiaomiFastbootPartitionPolicyService _policyService = new();

    /// <summary>
    /// Runs over the raw script text before any comment stripping. A listed phrase anywhere in the
    /// file, including rem or :: lines, therefore sets LockCommandDetected. Unlock and EDL phrases
    /// are in the list and count the same as lock phrases.
    /// </summary>
    private static readonly Regex LockRegex = new(
        @"\b(oem\s+lock|flashing\s+lock|flashing\s+lock_critical|lock_critical|unlock_critical|oem\s+lock-go|lock-go|fastboot\s+lock|flashing\s+unlock|oem\s+unlock|fastboot\s+edl|oem\s+edl|reboot-edl)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The captured value may be a comma-separated list, such as require product=garnet,garnetp,
    /// and callers split it on commas.
    /// </summary>
    private static readonly Regex RequireProductRegex = new(@"require\s+product\s*=\s*(?<value>[A-Za-z0-9_,\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A require product= line also matches this pattern and yields only the name before the first
    /// comma. The duplicate with the RequireProductRegex result is removed later.
    /// </summary>
    private static readonly Regex ProductTokenRegex = new(@"(?:product|codename)\s*(?:==|=|:)\s*(?<value>[A-Za-z0-9_\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches anti or antirollback, then = or :, then a digit run, as in anti=5 or antirollback:
    /// 12.
    /// </summary>
    private static readonly Regex AntiRegex = new(@"\banti(?:rollback)?\s*(?:=|:)\s*(?<value>\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A missing folder, flash_all.bat or images directory ends the analysis early. The result is
    /// blocked and its command and plan lists stay empty.
    /// </summary>
    public XiaomiFastbootAnalysisResult Analyze(
        string firmwareFolder,
        XiaomiFastbootDeviceInfo? deviceInfo = null,
        bool factoryServiceModeEnabled = false)
    {
        // The paths and the images flag are set before the existence checks, so even an
        // early-return result reports what was looked for.
        var result = new XiaomiFastbootAnalysisResult
        {
            FirmwareFolder = firmwareFolder,
            FlashAllBatPath = Path.Combine(firmwareFolder, "flash_all.bat"),
            HasImagesFolder = Directory.Exists(Path.Combine(firmwareFolder, "images")),
            FactoryServiceModeEnabled = factoryServiceModeEnabled
        };

        if (!Directory.Exists(firmwareFolder))
        {
            Block(result, "Firmware klasoru bulunamadi.");
            return result;
        }

        if (!File.Exists(result.FlashAllBatPath))
        {
            Block(result, "flash_all.bat bulunamadi. Bu modul yalnizca flash_all.bat kullanir.");
            return result;
        }

        if (!result.HasImagesFolder)
        {
            Block(result, "images klasoru bulunamadi.");
            return result;
        }

        // Only top-level file names in images are listed, sorted case-insensitively. GuessChipset
        // scores these names.
        result.Images.AddRange(Directory.EnumerateFiles(Path.Combine(firmwareFolder, "images"), "*.*", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)!);

        // Must run before BuildPlan, because the guess is passed to the policy service for every
        // command.
        result.ChipsetGuess = GuessChipset(result.Images);

        var scriptText = File.ReadAllText(result.FlashAllBatPath, Encoding.Default);
        // A match blocks the result, but analysis continues so the plan is still built for
        // display. ApplyPlanGates later stops every selected item.
        result.LockCommandDetected = LockRegex.IsMatch(scriptText);
        if (result.LockCommandDetected)
        {
            Block(result, "Bu script bootloader kilitleme komutu iceriyor. SelriZa cihaz kilidini kapatmaz.");
        }

        // These two steps may call Block. ResolveGateBlockedReason later recognizes their
        // messages, so both must run before ApplyPlanGates.
        ExtractRomProducts(result, scriptText, firmwareFolder);
        ExtractAntiRollback(result, scriptText, firmwareFolder, deviceInfo);
        // Commands feed the plan, and the plan feeds the missing-image gate. The device checks set
        // ProductCheck and BootloaderGate, which ApplyPlanGates reads last.
        ParseCommands(scriptText, result);
        BuildPlan(result);
        ApplyMissingImageGate(result);
        ApplyDeviceChecks(result, deviceInfo, factoryServiceModeEnabled);
        ApplyPlanGates(result);
        return result;
    }

    /// <summary>
    /// Variables from every set line are collected before any line is parsed. A variable is
    /// therefore expanded with its last assigned value, even on lines above the assignment.
    /// </summary>
    private static void ParseCommands(string scriptText, XiaomiFastbootAnalysisResult result)
    {
        // Only lines kept as commands are counted, starting at 1, so Order is not a line number.
        var order = 1;
        var variables = BuildBatchVariables(scriptText);
        foreach (var rawLine in ReadLogicalLines(scriptText))
        {
            var command = CleanBatchLine(rawLine);
            if (string.IsNullOrWhiteSpace(command))
            {
                continue;
            }

            // Expansion happens before tokenizing, so after set FB=fastboot.exe the line %FB%
            // flash boot boot.img is recognized as a fastboot call.
            var tokens = Tokenize(ExpandBatchVariables(command, variables));
            // The fastboot token may appear anywhere on the line, so a prefix such as if exist
            // images\boot.img still leaves the following fastboot flash parsed.
            var fastbootTokenIndex = FindFastbootTokenIndex(tokens);
            if (fastbootTokenIndex < 0)
            {
                continue;
            }

            // Lines with a fastboot call but no recognized verb, such as fastboot -w or fastboot
            // devices, are dropped here and never reach Commands.
            var verbIndex = FindFastbootVerbIndex(tokens, fastbootTokenIndex + 1);
            if (verbIndex < 0)
            {
                continue;
            }

            // RawCommand keeps the trimmed original line, before comment stripping and variable
            // expansion.
            var item = new XiaomiFastbootCommand
            {
                Order = order++,
                Command = ResolveAction(tokens, verbIndex),
                ActionType = ResolveAction(tokens, verbIndex),
                RawCommand = rawLine.Trim()
            };

            // Partition and ImagePath are filled from the same expanded tokens. For verbs without
            // arguments they keep the model defaults.
            FillCommandDetails(item, tokens, verbIndex);
            result.Commands.Add(item);
        }
    }

    /// <summary>
    /// Builds one plan item per command, in command order. An item is selected only when its action
    /// is flash, erase, set_active, reboot or reboot-fastboot and the policy selects it by default.
    /// WillRun starts equal to Selected, and ApplyPlanGates may clear it.
    /// </summary>
    private void BuildPlan(XiaomiFastbootAnalysisResult result)
    {
        foreach (var command in result.Commands)
        {
            // Non-flash commands count as having an image. A flash command counts only when its
            // image resolves to a file on disk.
            var hasKnownImage = ImageExists(result, command);
            var decision = _policyService.Resolve(command.Partition, command.ActionType, result.ChipsetGuess, hasKnownImage);
            var selected = IsScriptSelectedCommand(command.ActionType) && decision.DefaultSelected;
            // An erase with no image shows -. The Policy label copies the category when it is
            // ScriptDrivenErase or AutoSelectedFromFlashAll, uses AutoSelected for any other
            // default-selected category, and uses SkippedByPolicy otherwise. It follows
            // decision.DefaultSelected rather than Selected.
            result.DryRunPlan.Add(new XiaomiFastbootPlanItem
            {
                Selected = selected,
                Order = command.Order,
                Partition = command.Partition,
                Action = command.ActionType,
                Type = decision.Category,
                Image = command.ActionType.Equals("erase", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(command.ImagePath)
                    ? "-"
                    : command.ImagePath,
                Policy = decision.DefaultSelected
                    ? decision.Category.Equals("ScriptDrivenErase", StringComparison.OrdinalIgnoreCase)
                        ? "ScriptDrivenErase"
                        : decision.Category.Equals("AutoSelectedFromFlashAll", StringComparison.OrdinalIgnoreCase)
                        ? "AutoSelectedFromFlashAll"
                        : "AutoSelected"
                    : "SkippedByPolicy",
                Risk = decision.RiskLevel,
                Reason = decision.Reason,
                WillRun = selected,
                RawCommand = command.RawCommand
            });
        }
    }

    /// <summary>
    /// Counts plan items that the policy labelled MissingImage. Only those rated High block the
    /// result; the others are just counted in MissingImageCount.
    /// </summary>
    private static void ApplyMissingImageGate(XiaomiFastbootAnalysisResult result)
    {
        var missing = result.DryRunPlan.Where(x => x.Type.Equals("MissingImage", StringComparison.OrdinalIgnoreCase)).ToList();
        result.MissingImageCount = missing.Count;
        result.MissingCriticalImageCount = missing.Count(x => x.Risk.Equals("High", StringComparison.OrdinalIgnoreCase));
        if (result.MissingCriticalImageCount > 0)
        {
            Block(result, "ROM dosyalari eksik. Kritik image bulunamadi.");
        }
    }

    /// <summary>
    /// A null deviceInfo, or one with DeviceFound false, leaves all three gates at Not checked
    /// without calling Block. ResolveGateBlockedReason matches the exact Device not checked text to
    /// stop every selected item.
    /// </summary>
    private static void ApplyDeviceChecks(XiaomiFastbootAnalysisResult result, XiaomiFastbootDeviceInfo? deviceInfo, bool factoryServiceModeEnabled)
    {
        if (deviceInfo is null || !deviceInfo.DeviceFound)
        {
            result.ProductCheck = "Device not checked";
            result.ProductGate = "Not checked";
            result.BootloaderGate = "Not checked";
            result.Warnings.Add("Cihaz fastboot taramasi yapilmadi veya cihaz bulunamadi; product/bootloader/anti kontrolleri PASS sayilmadi.");
            return;
        }

        // IsUnlocked has three states. False with factory service mode passes. False without it is
        // recorded as BLOCKED_LOCKED_NORMAL. Null gives Warning: Unknown, which does not stop the
        // plan.
        if (deviceInfo.IsUnlocked == false && factoryServiceModeEnabled)
        {
            result.BootloaderGate = "PASS_LOCKED_FACTORY_SERVICE_MODE";
            result.FactoryServiceGatePass = true;
            result.Warnings.Add("Cihaz bootloader locked gorunuyor ancak Factory/Service Fastboot modu aktif. flash_all.bat kontrollu calistirilabilir; bootloader kilidi kapatilmayacak.");
        }
        else if (deviceInfo.IsUnlocked == false)
        {
            // Block is not called here. The plan is stopped only in ApplyPlanGates, by matching
            // this gate string.
            result.BootloaderGate = "BLOCKED_LOCKED_NORMAL";
            result.Warnings.Add("Bootloader kilitli. Normal fastboot modunda yazilim yukleme yapilamaz. Plan hazirlandi ancak islem baslatilamaz.");
        }
        else
        {
            result.BootloaderGate = deviceInfo.IsUnlocked == true ? "PASS_UNLOCKED" : "Warning: Unknown";
        }

        // Needs both a ROM product list and a device product. Matching any one ROM product,
        // ignoring case, passes: with ROM list garnet,global and device Garnet the check reads
        // PASS (Garnet). Missing data only adds a warning.
        if (result.RomProducts.Count > 0 && !string.IsNullOrWhiteSpace(deviceInfo.Product))
        {
            var productOk = result.RomProducts.Any(x => x.Equals(deviceInfo.Product, StringComparison.OrdinalIgnoreCase));
            result.ProductCheck = productOk
                ? $"PASS ({deviceInfo.Product})"
                : $"BLOCKED: Cihaz product={deviceInfo.Product}, ROM={string.Join(",", result.RomProducts)}";
            result.ProductGate = productOk ? "PASS" : "BLOCKED";
            if (!productOk)
            {
                Block(result, "Cihaz product/codename ile ROM eslesmiyor.");
            }
        }
        else
        {
            result.ProductCheck = "Warning: product bilgisi tam okunamadi.";
            result.ProductGate = "Warning";
            result.Warnings.Add("Product/codename kontrolu icin cihaz veya ROM product bilgisi eksik.");
        }
    }

    /// <summary>
    /// When no reason applies, plan items keep their WillRun values. Otherwise every selected item
    /// is set not to run, and the reason is appended to it unless its Reason already contains that
    /// text.
    /// </summary>
    private static void ApplyPlanGates(XiaomiFastbootAnalysisResult result)
    {
        var reason = ResolveGateBlockedReason(result);
        result.GateBlockedReason = reason;
        if (string.IsNullOrWhiteSpace(reason))
        {
            return;
        }

        foreach (var item in result.DryRunPlan.Where(x => x.Selected))
        {
            item.WillRun = false;
            if (!item.Reason.Contains(reason, StringComparison.OrdinalIgnoreCase))
            {
                item.Reason = $"{item.Reason} {reason}";
            }
        }
    }

    /// <summary>
    /// Reasons are checked in a fixed priority: lock command, unchecked device, anti-rollback,
    /// missing critical image, product mismatch, then locked bootloader in normal mode. The
    /// anti-rollback and critical-image tests search BlockReason, which Block fills only once.
    /// Analyze records those blocks in the same order, so the first block stored is also the first
    /// one tested here.
    /// </summary>
    private static string ResolveGateBlockedReason(XiaomiFastbootAnalysisResult result)
    {
        if (result.LockCommandDetected)
        {
            return "Plan secildi ancak script bootloader kilitleme/tehlikeli komut iceriyor; baslatma engellendi.";
        }

        if (result.ProductCheck.Equals("Device not checked", StringComparison.OrdinalIgnoreCase))
        {
            return "Plan hazirlandi ancak fastboot cihaz taramasi PASS olmadigi icin baslatma engellendi.";
        }

        if (result.BlockReason.Contains("Anti-rollback", StringComparison.OrdinalIgnoreCase))
        {
            return "Plan secildi ancak anti-rollback kontrolu blocked oldugu icin baslatma engellendi.";
        }

        if (result.BlockReason.Contains("Kritik image", StringComparison.OrdinalIgnoreCase))
        {
            return "Plan hazirlandi ancak ROM dosyalari eksik oldugu icin baslatma engellendi.";
        }

        if (result.ProductCheck.StartsWith("BLOCKED", StringComparison.OrdinalIgnoreCase))
        {
            return "Plan secildi ancak cihaz product/codename ve ROM codename uyusmadigi icin baslatma engellendi.";
        }

        if (result.BootloaderGate.Equals("BLOCKED_LOCKED_NORMAL", StringComparison.OrdinalIgnoreCase))
        {
            return "Plan secildi ancak bootloader kilitli normal fastboot modunda oldugu icin baslatma engellendi.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Collects candidate ROM product names from the script's product/codename tokens, from require
    /// product lists in the script and in images/android-info.txt, and from tokens of the folder
    /// name. Blank entries are then dropped and duplicates removed, ignoring case.
    /// </summary>
    private static void ExtractRomProducts(XiaomiFastbootAnalysisResult result, string scriptText, string firmwareFolder)
    {
        AddProducts(result, ProductTokenRegex.Matches(scriptText).Select(x => x.Groups["value"].Value));
        AddProducts(result, RequireProductRegex.Matches(scriptText)
            .SelectMany(x => x.Groups["value"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));

        var androidInfo = Path.Combine(firmwareFolder, "images", "android-info.txt");
        if (File.Exists(androidInfo))
        {
            var text = File.ReadAllText(androidInfo);
            AddProducts(result, RequireProductRegex.Matches(text)
                .SelectMany(x => x.Groups["value"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
        }

        // Trailing separators are trimmed so a path ending in a slash still yields the folder
        // name.
        var folderName = Path.GetFileName(firmwareFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.IsNullOrWhiteSpace(folderName))
        {
            // Accepts every folder-name token of 3 to 16 letters, digits or underscores. For
            // garnet_global_images_V816_14.0 this adds garnet, global, images and V816, and skips
            // 14.0 because of the dot. Any of these can pass the product gate.
            foreach (var token in folderName.Split(['_', '-', ' '], StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length >= 3 && token.Length <= 16 && token.All(ch => char.IsLetterOrDigit(ch) || ch == '_'))
                {
                    result.RomProducts.Add(token);
                }
            }
        }

        result.RomProducts.RemoveAll(string.IsNullOrWhiteSpace);
        var distinct = result.RomProducts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        result.RomProducts.Clear();
        result.RomProducts.AddRange(distinct);
    }

    /// <summary>
    /// Takes the highest anti value found in the script and in images/android-info.txt, with -1
    /// meaning none. With anti=3 in the script and anti:5 in android-info the ROM value is 5, so a
    /// device anti of 4 passes and 6 blocks. Digit runs too large for int fail TryParse and are
    /// ignored.
    /// </summary>
    private static void ExtractAntiRollback(XiaomiFastbootAnalysisResult result, string scriptText, string firmwareFolder, XiaomiFastbootDeviceInfo? deviceInfo)
    {
        var romAnti = AntiRegex.Matches(scriptText)
            .Select(x => int.TryParse(x.Groups["value"].Value, out var value) ? value : -1)
            .Where(x => x >= 0)
            .DefaultIfEmpty(-1)
            .Max();

        var androidInfo = Path.Combine(firmwareFolder, "images", "android-info.txt");
        if (File.Exists(androidInfo))
        {
            var text = File.ReadAllText(androidInfo);
            var antiFromAndroidInfo = AntiRegex.Matches(text)
                .Select(x => int.TryParse(x.Groups["value"].Value, out var value) ? value : -1)
                .Where(x => x >= 0)
                .DefaultIfEmpty(-1)
                .Max();
            romAnti = Math.Max(romAnti, antiFromAndroidInfo);
        }

        // A missing ROM value, or a device Anti that is missing or not an integer, only adds a
        // warning. The device value is used even when DeviceFound is false, as long as it parses.
        if (romAnti >= 0 && int.TryParse(deviceInfo?.Anti, out var deviceAnti))
        {
            result.AntiRollbackInfo = $"ROM anti={romAnti}, device anti={deviceAnti}";
            if (romAnti < deviceAnti)
            {
                Block(result, "Anti-rollback kontrolu BLOCKED: ROM anti degeri cihazdan dusuk gorunuyor.");
            }
        }
        else
        {
            result.AntiRollbackInfo = "Warning: anti bilgisi okunamadi veya eksik.";
            result.Warnings.Add("Anti-rollback bilgisi tam okunamadi; gercek flash fazinda tekrar kontrol edilmeli.");
        }
    }

    /// <summary>
    /// Values are trimmed of spaces and quotes. An empty value or the bare word product is
    /// discarded.
    /// </summary>
    private static void AddProducts(XiaomiFastbootAnalysisResult result, IEnumerable<string> products)
    {
        foreach (var product in products)
        {
            var clean = product.Trim().Trim('"', '\'');
            if (clean.Length > 0 && !clean.Equals("product", StringComparison.OrdinalIgnoreCase))
            {
                result.RomProducts.Add(clean);
            }
        }
    }

    /// <summary>
    /// Fills fields by verb. Flash takes a partition and then an image. Erase, getvar, oem and
    /// flashing store their first argument as Partition, and both set_active forms store the slot.
    /// %*-style placeholders are skipped, so fastboot %* flash boot boot.img still yields partition
    /// boot.
    /// </summary>
    private static void FillCommandDetails(XiaomiFastbootCommand command, IReadOnlyList<string> tokens, int verbIndex)
    {
        if (verbIndex < 0 || tokens.Count <= verbIndex)
        {
            return;
        }

        // Lower-casing here also lower-cases the slot, so --set-active=_A stores a.
        var verb = tokens[verbIndex].ToLowerInvariant();
        if (verb.StartsWith("--set-active=", StringComparison.OrdinalIgnoreCase))
        {
            command.Partition = NormalizeSlotValue(verb[(verb.IndexOf('=') + 1)..]);
            return;
        }

        // For flash boot_ab images\boot.img, Partition is boot_ab and ImagePath is
        // images\boot.img. A missing second argument leaves ImagePath unset, which ImageExists
        // treats as a missing image.
        if (verb == "flash")
        {
            var firstArgument = FindNextArgumentIndex(tokens, verbIndex + 1);
            var secondArgument = firstArgument >= 0 ? FindNextArgumentIndex(tokens, firstArgument + 1) : -1;
            if (firstArgument >= 0)
            {
                command.Partition = tokens[firstArgument];
            }
            if (secondArgument >= 0)
            {
                command.ImagePath = tokens[secondArgument];
            }

            return;
        }

        if (verb == "erase")
        {
            var firstArgument = FindNextArgumentIndex(tokens, verbIndex + 1);
            if (firstArgument >= 0)
            {
                command.Partition = tokens[firstArgument];
            }

            return;
        }

        if (verb == "set_active")
        {
            var firstArgument = FindNextArgumentIndex(tokens, verbIndex + 1);
            if (firstArgument >= 0)
            {
                command.Partition = NormalizeSlotValue(tokens[firstArgument]);
            }

            return;
        }

        // The first argument, such as product in getvar product or lock in oem lock, is stored as
        // Partition.
        if (verb is "getvar" or "oem" or "flashing")
        {
            var firstArgument = FindNextArgumentIndex(tokens, verbIndex + 1);
            if (firstArgument >= 0)
            {
                command.Partition = tokens[firstArgument];
            }
        }
    }

    /// <summary>
    /// Returns the lower-cased verb, with two exceptions: --set-active=x becomes set_active, and
    /// reboot directly followed by fastboot becomes reboot-fastboot. Reboot bootloader stays
    /// reboot.
    /// </summary>
    private static string ResolveAction(IReadOnlyList<string> tokens, int verbIndex)
    {
        if (verbIndex < 0 || tokens.Count <= verbIndex)
        {
            return "unknown";
        }

        var token = tokens[verbIndex].ToLowerInvariant();
        if (token.StartsWith("--set-active=", StringComparison.OrdinalIgnoreCase))
        {
            return "set_active";
        }

        if (token == "reboot" && tokens.Count > verbIndex + 1 && tokens[verbIndex + 1].Equals("fastboot", StringComparison.OrdinalIgnoreCase))
        {
            return "reboot-fastboot";
        }

        return token == "reboot" ? "reboot" : token;
    }

    /// <summary>
    /// Existence is judged through ResolveRomFilePath, so the plan and any outside caller of that
    /// method follow the same lookup rules.
    /// </summary>
    private static bool ImageExists(XiaomiFastbootAnalysisResult result, XiaomiFastbootCommand command)
    {
        if (!command.ActionType.Equals("flash", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(command.ImagePath))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(ResolveRomFilePath(result.FirmwareFolder, command.ImagePath));
    }

    private static bool IsScriptSelectedCommand(string actionType)
    {
        return actionType is "flash" or "erase" or "set_active" or "reboot" or "reboot-fastboot";
    }

    /// <summary>
    /// Returns an existing file path for a script image argument, or empty when none is found.
    /// Batch directory prefixes are removed, slashes become backslashes, and leading backslashes
    /// and dots are trimmed, so ./images/super.img becomes images\super.img. A relative path is
    /// tried under the firmware folder as written, then by file name under images.
    /// </summary>
    public static string ResolveRomFilePath(string? firmwareFolder, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return string.Empty;
        }

        var normalized = imagePath.Trim().Trim('"', '\'')
            .Replace("%~dp0", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%CURRENT_DIR%", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%cd%", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("/", "\\")
            .TrimStart('\\', '.');

        var candidates = new List<string>();
        if (Path.IsPathRooted(normalized))
        {
            candidates.Add(normalized);
        }
        else
        {
            candidates.Add(Path.Combine(firmwareFolder!, normalized));
            candidates.Add(Path.Combine(firmwareFolder!, "images", Path.GetFileName(normalized)));
        }

        // Each candidate is tried as an exact file first, then as a search pattern in its
        // directory. A wildcard name such as super*.img therefore resolves to the first match in
        // enumeration order.
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }

            var directory = Path.GetDirectoryName(candidate);
            var fileName = Path.GetFileName(candidate);
            if (!string.IsNullOrWhiteSpace(directory) &&
                Directory.Exists(directory))
            {
                var matchedFile = Directory.EnumerateFiles(directory, fileName, SearchOption.TopDirectoryOnly)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(matchedFile))
                {
                    return matchedFile;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Counts image stems that contain any marker from each list, ignoring case. A stem can count
    /// toward both scores, and ties go to Qualcomm. For example, xbl, abl, modem and preloader
    /// score 3 to 1, giving Qualcomm; with no matching stems the result is Unknown.
    /// </summary>
    private static string GuessChipset(IReadOnlyCollection<string> images)
    {
        var stems = images.Select(Path.GetFileNameWithoutExtension).Where(x => x is not null).Cast<string>().ToList();
        var qualcommMarkers = new[] { "xbl", "abl", "tz", "hyp", "devcfg", "keymaster", "NON-HLOS", "modem", "bluetooth" };
        var mtkMarkers = new[] { "preloader", "lk", "tee", "scp", "sspm", "spmfw", "md1img", "mcupmfw", "pi_img", "dpm", "cam_vpu" };
        var qualcommScore = stems.Count(stem => qualcommMarkers.Any(marker => stem.Contains(marker, StringComparison.OrdinalIgnoreCase)));
        var mtkScore = stems.Count(stem => mtkMarkers.Any(marker => stem.Contains(marker, StringComparison.OrdinalIgnoreCase)));
        if (qualcommScore == 0 && mtkScore == 0)
        {
            return "Unknown";
        }

        return qualcommScore >= mtkScore ? "Qualcomm" : "MTK";
    }

    /// <summary>
    /// CRLF and lone CR both become LF before splitting. Empty lines stay in the result, and both
    /// callers skip them.
    /// </summary>
    private static IEnumerable<string> ReadLogicalLines(string scriptText)
    {
        return scriptText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }

    private static string CleanBatchLine(string rawLine)
    {
        var line = rawLine.Trim();
        if (line.StartsWith("::", StringComparison.Ordinal) || line.StartsWith("rem ", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        var commentIndex = line.IndexOf(" & rem", StringComparison.OrdinalIgnoreCase);
        if (commentIndex >= 0)
        {
            line = line[..commentIndex];
        }

        return line.TrimStart('@').Trim();
    }

    /// <summary>
    /// Splits on whitespace outside double quotes. Quote characters only toggle the quoted state
    /// and are not kept. Single quotes do not group words.
    /// </summary>
    private static List<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var chr in command)
        {
            if (chr == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(chr) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    AddToken(tokens, current.ToString());
                    current.Clear();
                }
                continue;
            }

            current.Append(chr);
        }

        if (current.Length > 0)
        {
            AddToken(tokens, current.ToString());
        }

        return tokens;
    }

    private static int FindFastbootTokenIndex(IReadOnlyList<string> tokens)
    {
        for (var index = 0; index < tokens.Count; index++)
        {
            if (IsFastbootToken(tokens[index]))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// The search starts after the fastboot token and passes over positional batch arguments.
    /// Tokens starting with - or / are treated as options and skipped, except --set-active=, which
    /// is itself the verb.
    /// </summary>
    private static int FindFastbootVerbIndex(IReadOnlyList<string> tokens, int startIndex)
    {
        var knownVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "flash",
            "erase",
            "reboot",
            "getvar",
            "set_active",
            "oem",
            "flashing",
            "lock"
        };

        for (var index = startIndex; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (IsBatchPassthroughToken(token))
            {
                continue;
            }

            if (token.StartsWith("--set-active=", StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }

            if (!token.StartsWith("-", StringComparison.OrdinalIgnoreCase) &&
                !token.StartsWith("/", StringComparison.OrdinalIgnoreCase) &&
                knownVerbs.Contains(token.ToLowerInvariant()))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the next token that is not a %1- or %*-style placeholder, or -1 when none is left.
    /// </summary>
    private static int FindNextArgumentIndex(IReadOnlyList<string> tokens, int startIndex)
    {
        for (var index = startIndex; index < tokens.Count; index++)
        {
            if (!IsBatchPassthroughToken(tokens[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static void AddToken(List<string> tokens, string token)
    {
        var normalized = NormalizeToken(token);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            tokens.Add(normalized);
        }
    }

    /// <summary>
    /// Every fastboot spelling becomes fastboot, so later checks see one form. %~dp0 is removed
    /// from other tokens, which turns %~dp0images\boot.img into images\boot.img.
    /// </summary>
    private static string NormalizeToken(string token)
    {
        var normalized = token.Trim().Trim('"');
        if (IsFastbootToken(normalized))
        {
            return "fastboot";
        }

        return normalized.Replace("%~dp0", string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts the plain and .exe names, the listed variable spellings, and any path whose file
    /// name, after slashes become backslashes, is fastboot or fastboot.exe.
    /// </summary>
    private static bool IsFastbootToken(string token)
    {
        var normalized = token.Trim().Trim('"', '\'');
        if (normalized.Equals("fastboot", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("fastboot.exe", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("%fastboot%", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("!fastboot!", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("%fastboot_exe%", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var fileName = Path.GetFileName(normalized.Replace("/", "\\"));
        return fileName.Equals("fastboot.exe", StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals("fastboot", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats %*, %%* and any token that starts with % and ends in a digit, such as %1 or %~1, as a
    /// forwarded batch argument. %FOO% ends in % and is not one.
    /// </summary>
    private static bool IsBatchPassthroughToken(string token)
    {
        var normalized = token.Trim().Trim('"', '\'');
        if (normalized.Equals("%*", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("%%*", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalized.Length >= 2 && normalized[0] == '%')
        {
            var suffix = normalized[^1];
            return suffix >= '0' && suffix <= '9';
        }

        return false;
    }

    /// <summary>
    /// Strips quotes and leading underscores, so _a, "a" and a all become a.
    /// </summary>
    private static string NormalizeSlotValue(string value)
    {
        return value.Trim().Trim('"', '\'').TrimStart('_');
    }

    /// <summary>
    /// Reads both set NAME=VALUE and set "NAME=VALUE" into a map that ignores case. A later set of
    /// the same name overwrites the earlier value. Lines with no =, or with = as the first
    /// character, are ignored.
    /// </summary>
    private static Dictionary<string, string> BuildBatchVariables(string scriptText)
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in ReadLogicalLines(scriptText))
        {
            var line = CleanBatchLine(rawLine);
            if (!line.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var assignment = line[4..].Trim().Trim('"');
            var separatorIndex = assignment.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = assignment[..separatorIndex].Trim();
            var value = assignment[(separatorIndex + 1)..].Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(key))
            {
                variables[key] = value;
            }
        }

        return variables;
    }

    /// <summary>
    /// Replaces both the %NAME% form and the delayed !NAME! form, ignoring case. Names that were
    /// never set stay as written.
    /// </summary>
    private static string ExpandBatchVariables(string line, IReadOnlyDictionary<string, string> variables)
    {
        var expanded = line;
        foreach (var (key, value) in variables)
        {
            expanded = expanded
                .Replace($"%{key}%", value, StringComparison.OrdinalIgnoreCase)
                .Replace($"!{key}!", value, StringComparison.OrdinalIgnoreCase);
        }

        return expanded;
    }

    /// <summary>
    /// Keeps only the first reason in BlockReason and adds each reason to Warnings once, compared
    /// ignoring case. ResolveGateBlockedReason relies on the first-reason rule.
    /// </summary>
    private static void Block(XiaomiFastbootAnalysisResult result, string reason)
    {
        result.IsBlocked = true;
        if (string.IsNullOrWhiteSpace(result.BlockReason))
        {
            result.BlockReason = reason;
        }

        if (!result.Warnings.Contains(reason, StringComparer.OrdinalIgnoreCase))
        {
            result.Warnings.Add(reason);
        }
    }
}
