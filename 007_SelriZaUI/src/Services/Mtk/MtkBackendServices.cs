/*
 * Picks and checks a DA loader for an MTK operation, stores engine settings as JSON, builds an
 * ordered unlock or relock plan, collects the safety confirmations needed to start, and replays a
 * plan through a dry-run adapter that writes nothing to the device. The match service loads
 * settings, enabled loader profiles and a library scan, hands them to auto-selection, then
 * validates whatever loader it picks. The plan builder marks engine-dependent steps Blocked unless
 * the engine status is ExternalReady. CanStart re-checks device, support, engine, bootloader state
 * and confirmations in a fixed order and returns the first failure as its reason.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkDaLoaderMatchService : IMtkDaLoaderMatchService
{
    private readonly IMtkDaLoaderProfileService _profileService;
    private readonly IMtkDaLoaderValidationService _validationService;
    private readonly IMtkAuthorizedLoaderLibraryService _libraryService;
    private readonly IMtkLoaderAutoSelectionService _autoSelectionService;
    private readonly IMtkEngineSettingsService _settingsService;
    /// <summary>
    /// Every dependency is optional, and a null one falls back to a concrete default. Settings are
    /// loaded here only to get the loader library path for the default library service; Match loads
    /// them again on each call.
    /// </summary>
    public MtkDaLoaderMatchService(IMtkDaLoaderProfileService? profileService = null, IMtkDaLoaderValidationService? validationService = null, IMtkAuthorizedLoaderLibraryService? libraryService = null, IMtkLoaderAutoSelectionService? autoSelectionService = null, IMtkEngineSettingsService? settingsService = null)
    { _profileService = profileService ?? new MtkDaLoaderProfileService(); _validationService = validationService ?? new MtkDaLoaderValidationService(); _settingsService = settingsService ?? new MtkEngineSettingsService(); var settings = _settingsService.Load(); _libraryService = libraryService ?? new MtkAuthorizedLoaderLibraryService(null, settings.MtkLoaderLibraryPath); _autoSelectionService = autoSelectionService ?? new MtkLoaderAutoSelectionService(null); }

    public MtkDaLoaderMatchResult Match(MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineProfile engineProfile, MtkOperationType operationType)
    {
        // Only a support profile that sets RequiresLoaderProfile to true goes further. A null
        // profile or false returns Ready with NoLoaderRequired, so no library scan happens.
        if (support.Profile?.RequiresLoaderProfile != true)
            return new MtkDaLoaderMatchResult { Status = MtkDaLoaderStatus.Ready, SelectionStatus = MtkLoaderSelectionStatus.NoLoaderRequired, TrustStatus = MtkLoaderTrustStatus.Trusted, MatchType = MtkDaLoaderMatchType.None, Message = "Bu profil loader gerektirmiyor." };

        var settings = _settingsService.Load();
        // Disabled profiles are removed before auto-selection sees them.
        var profiles = _profileService.LoadProfiles().Where(x => x.IsEnabled).ToList();
        var library = _libraryService.ScanLibrary();
        var auto = _autoSelectionService.Select(deviceInfo, support.Profile, engineProfile, operationType, profiles, library, settings);
        // When nothing is selected, the first blocking reason from auto-selection becomes the
        // message, or a generic one if there are no reasons.
        if (auto.SelectedLoaderProfile == null)
            return Missing(auto.BlockingReasons.FirstOrDefault() ?? "Gerekli loader otomatik bulunamadi.", auto);
        // Manually configured profiles go through profile validation. Any other source goes
        // through trust validation, which takes its hash and trusted-source requirements from the
        // current settings.
        var validation = auto.SourceType == MtkLoaderSourceType.ManualProfile
            ? _validationService.Validate(auto.SelectedLoaderProfile, engineProfile, operationType)
            : new MtkLoaderTrustValidationService().ValidateTrust(new MtkLoaderCandidate { Profile = auto.SelectedLoaderProfile, TrustStatus = auto.TrustStatus, SourceType = auto.SourceType, Score = auto.Score }, engineProfile, operationType, settings.MtkLoaderRequireHashValidation, settings.MtkLoaderRequireTrustedSource);
        var result = new MtkDaLoaderMatchResult
        {
            Profile = auto.SelectedLoaderProfile,
            Validation = validation,
            MatchType = auto.MatchType,
            Status = validation.Status,
            SelectionStatus = auto.SelectionStatus,
            TrustStatus = auto.TrustStatus,
            SourceType = auto.SourceType,
            Score = auto.Score,
            Message = validation.Message,
            Warnings = auto.Warnings.ToList(),
            BlockingReasons = auto.BlockingReasons.ToList()
        };
        // When validation fails, DisabledReasons gets the failed blocking requirement messages
        // first, then the auto-selection blocking reasons, so the same text can appear in both
        // DisabledReasons and BlockingReasons.
        if (!validation.IsReady)
        {
            result.DisabledReasons.AddRange(validation.Requirements.Where(x => x.Blocking && !x.Passed).Select(x => x.Message));
            result.DisabledReasons.AddRange(auto.BlockingReasons);
        }
        return result;
    }

    /// <summary>
    /// Ranks a loader by the first field that matches, ignoring case: model 100, product 90,
    /// codename 85, VID plus PID 80, chipset 70. For example, a loader whose product matches but
    /// whose model differs scores 90, even if its chipset also matches.
    /// </summary>
    private static (MtkDaLoaderMatchType MatchType, int Score) Score(MtkDaLoaderProfile loader, MtkDeviceInfo device, MtkSupportProfile? support)
    {
        if (!string.IsNullOrWhiteSpace(loader.Model) && loader.Model.Equals(support?.Model, StringComparison.OrdinalIgnoreCase)) return (MtkDaLoaderMatchType.ExactModel, 100);
        if (!string.IsNullOrWhiteSpace(loader.Product) && loader.Product.Equals(device.Product, StringComparison.OrdinalIgnoreCase)) return (MtkDaLoaderMatchType.Product, 90);
        if (!string.IsNullOrWhiteSpace(loader.Codename) && loader.Codename.Equals(device.Codename, StringComparison.OrdinalIgnoreCase)) return (MtkDaLoaderMatchType.Codename, 85);
        if (!string.IsNullOrWhiteSpace(loader.Vid) && loader.Vid.Equals(device.Vid, StringComparison.OrdinalIgnoreCase) && loader.Pid.Equals(device.Pid, StringComparison.OrdinalIgnoreCase)) return (MtkDaLoaderMatchType.VidPid, 80);
        // The device's own chipset takes priority. The support profile's chipset is used only when
        // the device reports none.
        var chipset = !string.IsNullOrWhiteSpace(device.Chipset) ? device.Chipset : support?.Chipset;
        if (!string.IsNullOrWhiteSpace(loader.Chipset) && loader.Chipset.Equals(chipset, StringComparison.OrdinalIgnoreCase)) return (MtkDaLoaderMatchType.Chipset, 70);
        // A loader named like the all-in-one DA, by FileName or by the file part of FilePath, is a
        // fallback. It scores 45 when a chipset or model is known and 35 when both are blank.
        if (loader.FileName.StartsWith("MTK_AllInOne_DA", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(loader.FilePath).StartsWith("MTK_AllInOne_DA", StringComparison.OrdinalIgnoreCase))
            return (MtkDaLoaderMatchType.AllInOne, string.IsNullOrWhiteSpace(chipset) && string.IsNullOrWhiteSpace(support?.Model) ? 35 : 45);
        return (MtkDaLoaderMatchType.None, 0);
    }
    /// <summary>
    /// Copies selection, trust, source, match type and score from the auto-selection result when
    /// one is given. Without one, the message alone becomes the blocking reason. DisabledReasons
    /// holds only the message in both cases.
    /// </summary>
    private static MtkDaLoaderMatchResult Missing(string message, MtkLoaderAutoSelectionResult? auto = null) => new() { Status = MtkDaLoaderStatus.Missing, SelectionStatus = auto?.SelectionStatus ?? MtkLoaderSelectionStatus.Missing, TrustStatus = auto?.TrustStatus ?? MtkLoaderTrustStatus.Unknown, SourceType = auto?.SourceType ?? MtkLoaderSourceType.Unknown, MatchType = auto?.MatchType ?? MtkDaLoaderMatchType.None, Score = auto?.Score ?? 0, Message = message, DisabledReasons = [message], Warnings = auto?.Warnings.ToList() ?? [], BlockingReasons = auto?.BlockingReasons.ToList() ?? [message] };
}

public sealed class MtkEngineSettingsService : IMtkEngineSettingsService
{
    /// <summary>
    /// Settings are kept per user in a SelriZa folder under the local application data folder.
    /// </summary>
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "mtk-engine-settings.json");
    /// <summary>
    /// Enums are written and read as their names, so the file stays readable and does not depend on
    /// the enums' numeric values.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// A missing file, a null deserialization result or any read or parse exception all return the
    /// defaults. The error itself is swallowed, not reported.
    /// </summary>
    public MtkEngineSettings Load() { try { if (!File.Exists(SettingsPath)) return CreateDefault(); return JsonSerializer.Deserialize<MtkEngineSettings>(File.ReadAllText(SettingsPath), _jsonOptions) ?? CreateDefault(); } catch { return CreateDefault(); } }
    /// <summary>
    /// Creates the folder first, because WriteAllText does not create missing directories.
    /// </summary>
    public void Save(MtkEngineSettings settings) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, _jsonOptions)); }
    /// <summary>
    /// Deleting the file is enough to reset, because Load then falls back to the defaults.
    /// </summary>
    public void Reset() { if (File.Exists(SettingsPath)) File.Delete(SettingsPath); }
    /// <summary>
    /// Defaults start in dry-run mode, with remote manifest and download off and the hash and
    /// trusted-source checks on.
    /// </summary>
    private static MtkEngineSettings CreateDefault() => new()
    {
        MtkDefaultMode = MtkDefaultMode.DryRun,
        MtkSelectedEngineProfile = "DryRunOnly",
        MtkOperationTimeoutSeconds = 60,
        MtkSupportMatrixPath = MtkSupportMatrixService.ResolveConfigPath("MtkSupportMatrix.json"),
        MtkEngineProfilesPath = MtkSupportMatrixService.ResolveConfigPath("MtkEngineProfiles.json"),
        MtkLoaderLibraryPath = MtkLoaderLibraryBootstrapper.LocalLibraryPath,
        MtkLoaderAutoSelectEnabled = true,
        MtkLoaderRemoteManifestEnabled = false,
        MtkLoaderRemoteManifestUrl = "https://updates.example/selriza/mtk-loaders/manifest.json",
        MtkLoaderDownloadEnabled = false,
        MtkLoaderRequireHashValidation = true,
        MtkLoaderRequireTrustedSource = true,
        MtkLoaderAllowManualOverride = true
    };
}

public sealed class MtkUnlockPlanBuilder : IMtkUnlockPlanBuilder
{
    public MtkUnlockPlan Build(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus)
    {
        var relock = operationType == MtkOperationType.RelockBootloader;
        // CanExecute needs a support profile, a status other than Unsupported or RiskBlocked, an
        // ExternalReady engine, and exactly one found device. Any engine status other than
        // ExternalReady also makes the plan a dry run.
        var plan = new MtkUnlockPlan { OperationType = operationType, IsDryRun = engineStatus != MtkEngineStatus.ExternalReady, RiskLevel = relock ? MtkRiskLevel.High : MtkRiskLevel.High, CanExecute = support.Profile is not null && support.Status is not (MtkSupportStatus.Unsupported or MtkSupportStatus.RiskBlocked) && engineStatus == MtkEngineStatus.ExternalReady && deviceInfo.DeviceFound && !deviceInfo.MultipleDevicesFound };
        if (!plan.CanExecute) plan.BlockReason = "Gercek islem pasif: cihaz, loader ve external engine gate gecmeli.";
        // Steps are numbered in the order Add is called, starting at 1, so reordering these calls
        // renumbers the plan.
        Add(plan, "Cihaz baglantisini dogrula", "Read-only detection", false, MtkRiskLevel.Low);
        Add(plan, "Tek cihaz kontrolu", "Multiple device block", false, MtkRiskLevel.Low);
        Add(plan, "Modu dogrula", deviceInfo.BootMode.ToString(), false, MtkRiskLevel.Low);
        Add(plan, "Destek matrisini kontrol et", $"{support.MatchType} / {support.Status}", false, MtkRiskLevel.Medium);
        // This step and the later adapter hand-off step are the plan's engine-dependent steps, and
        // they become Blocked in a dry-run plan.
        Add(plan, "Engine durumunu dogrula", engineStatus.ToString(), true, MtkRiskLevel.Medium);
        // Relock adds three high-risk steps (state check, stock image risk, adapter hand-off),
        // while unlock adds two (risk approvals, adapter hand-off).
        if (relock) { Add(plan, "Bootloader Unlocked kontrolu", "Relock icin zorunlu", false, MtkRiskLevel.High); Add(plan, "Stock boot/vbmeta/system risk kontrolu", "Dogrulanamazsa risk High/Blocked", false, MtkRiskLevel.High); Add(plan, "Relock islemini adapter'a gonder", "External profile template", true, MtkRiskLevel.High); }
        else { Add(plan, "Veri kaybi ve unlock risk onaylari", "Safety gate", false, MtkRiskLevel.High); Add(plan, "Unlock islemini adapter'a gonder", "External profile template", true, MtkRiskLevel.High); }
        Add(plan, "Sonucu oku ve rapor olustur", "Log/report", false, MtkRiskLevel.Low);
        return plan;
    }
    /// <summary>
    /// A step is Ready when it does not need the engine or the plan is not a dry run. For example,
    /// with DryRunOnly the read-only checks are Ready and the engine steps are Blocked. Blocking
    /// mirrors requiresEngine whatever the readiness.
    /// </summary>
    private static void Add(MtkUnlockPlan plan, string step, string action, bool requiresEngine, MtkRiskLevel risk) { var ready = !requiresEngine || !plan.IsDryRun; plan.Commands.Add(new MtkUnlockCommand { Order = plan.Commands.Count + 1, Step = step, Requirement = requiresEngine ? "External engine/profile" : "Read-only safety check", Status = ready ? MtkPlanStepStatus.Ready : MtkPlanStepStatus.Blocked, Blocking = requiresEngine, Action = action, Message = ready ? "Hazir" : "External engine hazir degil.", RequiresExternalEngine = requiresEngine, RiskLevel = risk, Reason = requiresEngine ? "Gercek islem external engine profile gerektirir." : "SelriZa icinde guvenli kontrol adimi." }); }
}

public sealed class MtkSafetyGateService : IMtkSafetyGateService
{
    public MtkSafetyCheckResult BuildChecks(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support)
    {
        // The set of checks depends only on the operation type; deviceInfo and support are not
        // read here. Each check is added as Required.
        var result = new MtkSafetyCheckResult();
        if (operationType == MtkOperationType.RelockBootloader) { Add(result, "stock-rom", "Cihazin stock yazilimda olmasi gerektigini biliyorum.", MtkRiskLevel.High); Add(result, "custom-image-risk", "Custom boot/vbmeta/system varsa cihaz acilmayabilir.", MtkRiskLevel.High); Add(result, "bootloop-risk", "Yanlis relock bootloop/brick riski olusturabilir.", MtkRiskLevel.High); }
        else { Add(result, "ownership", "Cihaz bana veya musterime aittir.", MtkRiskLevel.Medium); Add(result, "data-loss", "Islem cihazdaki verileri silebilir.", MtkRiskLevel.High); Add(result, "unlock-warning", "Unlock sonrasi cihaz guvenlik uyarisi gosterebilir.", MtkRiskLevel.Medium); }
        // Consent and risk acceptance are added for both operation types, giving five checks
        // either way.
        Add(result, "customer-consent", "Musteri islem icin onay verdi.", MtkRiskLevel.High);
        Add(result, "risk-accepted", "Islem riski kabul edildi.", MtkRiskLevel.High);
        return result;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets reason and returns false. For
    /// example, when no device is found, the engine status is never examined. Reason is set to PASS
    /// only when every check passes.
    /// </summary>
    public bool CanStart(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkSafetyCheckResult checks, out string reason)
    {
        if (!deviceInfo.DeviceFound) { reason = "Cihaz algilanmadi."; return false; }
        if (deviceInfo.MultipleDevicesFound) { reason = "Birden fazla cihaz algilandi."; return false; }
        // Falls back to a generic message when support gives no unlock-disabled reason.
        if (!support.CanStartRealOperation) { reason = string.IsNullOrWhiteSpace(support.UnlockDisabledReason) ? "Destek durumu Supported degil." : support.UnlockDisabledReason!; return false; }
        if (engineStatus != MtkEngineStatus.ExternalReady) { reason = "External engine/profile hazir degil."; return false; }
        // Relock requires the bootloader to read as Unlocked; unlock has no matching state check
        // here.
        if (operationType == MtkOperationType.RelockBootloader && deviceInfo.BootloaderState != MtkUnlockState.Unlocked) { reason = "Relock icin bootloader Unlocked okunmali."; return false; }
        // The reason appends the text of each required but unconfirmed check, joined with a
        // vertical bar, after the result's own message.
        if (!checks.Passed) { var missing = checks.Checks.Where(x => x.Required && !x.Confirmed).Select(x => x.Text); reason = checks.Message + " Eksik: " + string.Join(" | ", missing); return false; }
        reason = "PASS"; return true;
    }
    private static void Add(MtkSafetyCheckResult result, string id, string text, MtkRiskLevel risk) => result.Checks.Add(new MtkSafetyCheck { Id = id, Text = text, RiskLevel = risk, Required = true });
}

public sealed class DryRunMtkEngineAdapter : IMtkEngineAdapter
{
    public event EventHandler<MtkOperationLogEntry>? LogReceived;
    /// <summary>
    /// Reports DryRunOnly for any profile, so a plan built with this status is a dry run with its
    /// engine steps blocked.
    /// </summary>
    public MtkEngineStatus GetStatus(MtkEngineProfile profile) => MtkEngineStatus.DryRunOnly;
    public Task<MtkOperationResult> ExecuteAsync(MtkUnlockPlan plan, MtkDeviceInfo deviceInfo, MtkEngineProfile profile, CancellationToken cancellationToken)
    {
        // Success is always true and EndedAt is local time; no command is sent to the device.
        var result = new MtkOperationResult { OperationType = plan.OperationType, IsDryRun = true, Success = true, Message = "DryRun tamamlandi. Gercek unlock/relock/write yapilmadi.", EndedAt = DateTime.Now };
        // Each command becomes one Info log entry, which is added to the result and raised through
        // LogReceived in plan order.
        foreach (var c in plan.Commands) { var log = new MtkOperationLogEntry { Level = "Info", Step = c.Step, Message = c.Action }; result.Logs.Add(log); LogReceived?.Invoke(this, log); }
        // Returns an already completed task; the cancellation token is never checked.
        return Task.FromResult(result);
    }
}
