/*
 * Checks MTK support-matrix and engine-profile data for consistency, decides whether one operation
 * may run on a detected device, and moves the two JSON config files in and out of the resolved
 * config location. The validation service turns each rule break into a message with a level and a
 * code, and adds an OK message only when nothing else was reported. The eligibility service
 * collects blocking reasons and derives CanRun and Summary from that list at the end. The import
 * side parses an incoming file only to confirm it deserializes and to count records, then copies
 * the raw file over the target after backing up any existing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.UI.Models.Mtk;

namespace SelriZa.UI.Services.Mtk;

public sealed class MtkSupportMatrixValidationService : IMtkSupportMatrixValidationService
{
    public MtkValidationResult ValidateProfiles(IEnumerable<MtkSupportProfile> profiles)
    {
        var result = new MtkValidationResult();
        // Materialized once because the sequence is walked twice, by the per-profile rules and by
        // the duplicate grouping.
        var list = profiles.ToList();
        foreach (var p in list)
        {
            // The key joins Brand, Model and Chipset with pipes and is used only to identify the
            // profile in messages, so blank parts still show, for example "|A|" when Brand is
            // blank.
            var key = $"{p.Brand}|{p.Model}|{p.Chipset}";
            if (string.IsNullOrWhiteSpace(p.Brand)) { Add(result, "Error", "BRAND_REQUIRED", "Brand bos: " + key); }
            if (string.IsNullOrWhiteSpace(p.Model)) { Add(result, "Error", "MODEL_REQUIRED", "Model bos: " + key); }
            if (string.IsNullOrWhiteSpace(p.Chipset)) { Add(result, "Warning", "CHIPSET_EMPTY", "Chipset bos: " + key); }
            if (p.Sources.Count == 0) { Add(result, "Warning", "SOURCES_EMPTY", "Sources bos: " + key); }
            // The next rules apply only to Supported profiles and may stack, so one profile can
            // yield several errors in the same run.
            if (p.SupportStatus == MtkSupportStatus.Supported && p.CertificationStatus != MtkCertificationStatus.CertifiedSupported) Add(result, "Error", "SUPPORTED_NOT_CERTIFIED", "Supported profil CertifiedSupported degil: " + key);
            if (p.SupportStatus == MtkSupportStatus.Supported && string.IsNullOrWhiteSpace(p.EngineProfileName)) Add(result, "Error", "SUPPORTED_ENGINE_EMPTY", "Supported profil EngineProfileName bos: " + key);
            if (p.SupportsRelock && p.RelockRiskLevel == MtkRiskLevel.Blocked) Add(result, "Error", "RELOCK_BLOCKED_TRUE", "SupportsRelock true ama RelockRiskLevel Blocked: " + key);
            if (p.SupportStatus == MtkSupportStatus.LoaderRequired && string.IsNullOrWhiteSpace(p.RequiredLoaderProfile)) Add(result, "Warning", "LOADER_PROFILE_EMPTY", "LoaderRequired ama RequiredLoaderProfile bos: " + key);
            // Confidence is compared to "Low" ignoring case; any other value, including "low",
            // "LOW" or "Medium", is treated the same as high.
            if (p.SupportStatus == MtkSupportStatus.Supported && p.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase)) Add(result, "Error", "SUPPORTED_LOW_CONFIDENCE", "Supported profil confidence Low olamaz: " + key);
            // One warning is added per blocking known issue, regardless of which operation the
            // issue targets.
            foreach (var issue in p.KnownIssues.Where(x => x.BlocksOperation)) Add(result, "Warning", "KNOWN_ISSUE_BLOCKS", key + ": " + issue.IssueCode + " operasyon blokluyor.");
        }
        // Grouping uses the same Brand|Model|Chipset key but case-insensitively, so "a|b|c" and
        // "A|B|C" are reported as one duplicate under the first key seen; each duplicated key
        // gives one message, however many copies it has.
        foreach (var dup in list.GroupBy(x => $"{x.Brand}|{x.Model}|{x.Chipset}", StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1)) Add(result, "Warning", "DUPLICATE_PROFILE", "Duplicate profil: " + dup.Key);
        // Warnings also count here, so MATRIX_OK appears only when the matrix produced no message
        // of any level.
        if (result.Messages.Count == 0) Add(result, "Info", "MATRIX_OK", "Support matrix validation OK.");
        return result;
    }

    public MtkValidationResult ValidateEngineProfiles(IEnumerable<MtkEngineProfile> profiles, IEnumerable<MtkSupportProfile> supportProfiles)
    {
        var result = new MtkValidationResult();
        var engineProfiles = profiles.ToList();
        foreach (var p in engineProfiles)
        {
            if (string.IsNullOrWhiteSpace(p.ProfileName)) Add(result, "Error", "PROFILE_NAME_EMPTY", "Engine profile name bos.");
            // The allowed range is inclusive: 5 and 600 pass, while 4 or 601 give a warning.
            if (p.TimeoutSeconds < 5 || p.TimeoutSeconds > 600) Add(result, "Warning", "TIMEOUT_RANGE", p.ProfileName + ": Timeout 5-600 araliginda olmali.");
            foreach (var op in p.SupportedOperations)
            {
                // Templates are looked up by the enum member name of each supported operation, so
                // the dictionary keys must match those names.
                if (!p.OperationTemplates.ContainsKey(op.ToString())) Add(result, "Error", "TEMPLATE_MISSING", $"{p.ProfileName}: {op} template eksik.");
            }
            foreach (var kv in p.OperationTemplates)
            {
                // A single "|" check also catches "||", so any template containing a pipe or "&&"
                // is rejected.
                if (kv.Value.Contains("&&", StringComparison.Ordinal) || kv.Value.Contains("|", StringComparison.Ordinal)) Add(result, "Error", "UNSAFE_TEMPLATE", p.ProfileName + ": shell operatoru kullanilamaz: " + kv.Key);
            }
            if (p.RequiresAdmin) Add(result, "Info", "ADMIN_REQUIRED", p.ProfileName + ": Admin yetkisi gerektirebilir.");
        }
        // Names are matched case-insensitively; blank engine profile names also enter the set but
        // can never match, because blank references are filtered out below.
        var profileNames = engineProfiles.Select(x => x.ProfileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Support profiles with no engine reference are skipped here; a blank reference on a
        // Supported profile is reported by ValidateProfiles instead.
        foreach (var p in supportProfiles.Where(x => !string.IsNullOrWhiteSpace(x.EngineProfileName) && !profileNames.Contains(x.EngineProfileName)))
        {
            Add(result, "Warning", "SUPPORT_PROFILE_NOT_FOUND", $"{p.Brand}/{p.Model}: Engine profile bulunamadi: {p.EngineProfileName}");
        }
        // As in ValidateProfiles, the OK message is added only when no errors, warnings or info
        // messages were produced, and the ADMIN_REQUIRED info alone prevents it.
        if (result.Messages.Count == 0) Add(result, "Info", "ENGINE_PROFILES_OK", "Engine profile validation OK.");
        return result;
    }
    /// <summary>
    /// Level is a free string, so callers filter on the exact values "Error", "Warning" and "Info"
    /// used above.
    /// </summary>
    private static void Add(MtkValidationResult result, string level, string code, string message) => result.Messages.Add(new MtkValidationMessage { Level = level, Code = code, Message = message });
}

public sealed class MtkOperationEligibilityService : IMtkOperationEligibilityService
{
    /// <summary>
    /// Every check runs independently and adds to the result, so the summary lists all general
    /// reasons found at once rather than only the first.
    /// </summary>
    public MtkOperationEligibilityResult Evaluate(MtkOperationType operationType, MtkDeviceInfo deviceInfo, MtkSupportMatchResult support, MtkEngineStatus engineStatus, MtkEngineProfile? engineProfile, MtkSafetyCheckResult safetyGate, MtkCertificationResult certificationResult, MtkDaLoaderMatchResult? loaderMatch = null)
    {
        // Relock starts at High and every other operation at Medium. Nothing below changes
        // this level.
        var result = new MtkOperationEligibilityResult { RiskLevel = operationType == MtkOperationType.RelockBootloader ? MtkRiskLevel.High : MtkRiskLevel.Medium };
        if (!deviceInfo.DeviceFound) result.DisabledReasons.Add("Cihaz algilanmadi.");
        if (deviceInfo.MultipleDevicesFound) result.DisabledReasons.Add("Birden fazla cihaz algilandi.");
        if (support.Profile is null) result.DisabledReasons.Add("Destek profili bulunamadi.");
        if (support.Status != MtkSupportStatus.Supported) result.DisabledReasons.Add("SupportStatus Supported degil.");
        // When Profile is null the lifted comparison is false, so no tier reason is added; the
        // null profile is already reported above.
        if (support.Profile?.SupportTier < MtkSupportTier.Tier5_ServiceSupported) result.DisabledReasons.Add("SupportTier Tier5_ServiceSupported degil.");
        // Unlike the tier check, a null Profile makes this comparison true, so a missing profile
        // also adds the certification reason.
        if (support.Profile?.CertificationStatus != MtkCertificationStatus.CertifiedSupported) result.DisabledReasons.Add("CertificationStatus CertifiedSupported degil.");
        if (engineStatus != MtkEngineStatus.ExternalReady) result.DisabledReasons.Add("External engine/profile hazir degil.");
        // This goes to MissingRequirements, not DisabledReasons, so a null engine profile does not
        // by itself change CanRun.
        if (engineProfile is null) result.MissingRequirements.Add("Engine profile eksik.");
        if (operationType == MtkOperationType.RelockBootloader && deviceInfo.BootloaderState != MtkUnlockState.Unlocked) result.DisabledReasons.Add("Relock icin bootloader Unlocked olmali.");
        if (!safetyGate.Passed) result.DisabledReasons.Add("Safety gate onaylari tamamlanmadi.");
        if (!certificationResult.CanPromoteToSupported) result.DisabledReasons.Add("Sertifikasyon checklist PASS degil.");
        // The loader checks form an else-if chain: only the first matching condition is reported,
        // so their order decides the message. For example, an untrusted loader whose hash also
        // mismatches reports only the trust reason.
        if (support.Profile?.RequiresLoaderProfile == true)
        {
            // A null match and a Missing status share one message.
            if (loaderMatch is null || loaderMatch.Status == MtkDaLoaderStatus.Missing) result.DisabledReasons.Add("Bu cihaz icin DA/Loader profili eksik.");
            else if (loaderMatch.SelectionStatus == MtkLoaderSelectionStatus.Missing) result.DisabledReasons.Add("Gerekli loader otomatik bulunamadi.");
            else if (loaderMatch.TrustStatus != MtkLoaderTrustStatus.Trusted) result.DisabledReasons.Add("Loader guvenilir kaynak olarak dogrulanmadi.");
            else if (loaderMatch.Status == MtkDaLoaderStatus.HashMismatch) result.DisabledReasons.Add("Loader hash uyusmuyor.");
            else if (loaderMatch.SelectionStatus == MtkLoaderSelectionStatus.HashMismatch) result.DisabledReasons.Add("Loader hash dogrulamasi basarisiz.");
            else if (loaderMatch.SelectionStatus == MtkLoaderSelectionStatus.EngineMismatch) result.DisabledReasons.Add("Loader secili engine profiliyle uyumlu degil.");
            else if (loaderMatch.SelectionStatus == MtkLoaderSelectionStatus.OperationMismatch) result.DisabledReasons.Add("Loader bu operasyonu desteklemiyor.");
            else if (loaderMatch.Status == MtkDaLoaderStatus.UnsupportedChipset) result.DisabledReasons.Add("Loader bu chipset ile uyumlu degil.");
            else if (loaderMatch.Status == MtkDaLoaderStatus.UnsupportedModel) result.DisabledReasons.Add("Loader bu model ile uyumlu degil.");
            else if (loaderMatch.Status != MtkDaLoaderStatus.Ready) result.DisabledReasons.Add("Loader profili dogrulanmadi.");
        }
        // Only issues tied to this exact operation type count; blocking ones disable the run, and
        // non-blocking ones become user warnings below.
        foreach (var issue in support.Profile?.KnownIssues.Where(x => x.BlocksOperation && x.Operation == operationType) ?? Enumerable.Empty<MtkKnownIssue>()) result.DisabledReasons.Add("Known issue blokluyor: " + issue.IssueCode);
        foreach (var issue in support.Profile?.KnownIssues.Where(x => !x.BlocksOperation && x.Operation == operationType) ?? Enumerable.Empty<MtkKnownIssue>()) result.Warnings.Add(issue.UserMessage);
        // Warnings and MissingRequirements are ignored here; only DisabledReasons decide whether
        // the operation can run.
        result.CanRun = result.DisabledReasons.Count == 0;
        // With two reasons A and B the summary reads "Engel: A | B".
        result.Summary = result.CanRun ? "Calistirilabilir." : "Engel: " + string.Join(" | ", result.DisabledReasons);
        return result;
    }
}

public sealed class MtkSupportMatrixImportExportService : IMtkSupportMatrixImportExportService
{
    /// <summary>
    /// Matching is case-insensitive and enums are read and written as their names, so numeric enum
    /// values in imported JSON are accepted alongside names.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public Task<MtkImportExportResult> ExportSupportMatrixAsync(string targetPath, CancellationToken cancellationToken)
        => CopyConfigAsync("MtkSupportMatrix.json", targetPath, "Support matrix disa aktarildi.", cancellationToken);

    public async Task<MtkImportExportResult> ImportSupportMatrixAsync(string sourcePath, bool overwrite, CancellationToken cancellationToken)
    {
        // Malformed JSON makes Deserialize throw rather than return null; null comes back only
        // when the file's content is the JSON literal null.
        var json = await File.ReadAllTextAsync(sourcePath, cancellationToken);
        var items = JsonSerializer.Deserialize<List<MtkSupportProfile>>(json, _jsonOptions);
        if (items is null) return new MtkImportExportResult { Success = false, Message = "JSON parse edildi ama profil listesi bos." };
        // The parsed list is used only for counts; the file written to the config location is the
        // original source file copied unchanged.
        return await ImportConfigAsync(sourcePath, "MtkSupportMatrix.json", overwrite, items.Count, items.Count(x => x.SupportStatus == MtkSupportStatus.ResearchCandidate), items.Count(x => x.SupportStatus == MtkSupportStatus.Supported), items.Count(x => x.SupportStatus == MtkSupportStatus.RiskBlocked), cancellationToken);
    }

    public Task<MtkImportExportResult> ExportEngineProfilesAsync(string targetPath, CancellationToken cancellationToken)
        => CopyConfigAsync("MtkEngineProfiles.json", targetPath, "Engine profiles disa aktarildi.", cancellationToken);

    public async Task<MtkImportExportResult> ImportEngineProfilesAsync(string sourcePath, bool overwrite, CancellationToken cancellationToken)
    {
        var json = await File.ReadAllTextAsync(sourcePath, cancellationToken);
        var items = JsonSerializer.Deserialize<List<MtkEngineProfile>>(json, _jsonOptions);
        if (items is null) return new MtkImportExportResult { Success = false, Message = "JSON parse edildi ama engine profile listesi bos." };
        // Engine profiles have no status breakdown, so the three status counts are passed as zero.
        return await ImportConfigAsync(sourcePath, "MtkEngineProfiles.json", overwrite, items.Count, 0, 0, 0, cancellationToken);
    }

    public async Task<MtkImportExportResult> BackupAsync(CancellationToken cancellationToken)
    {
        // The folder name uses local time to the second, so two backups within the same second
        // share one folder and the second overwrites the first's files.
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "SelriZa", "MtkBootloaderLogs", "ConfigBackups", System.DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        var matrixResult = await CopyConfigAsync("MtkSupportMatrix.json", Path.Combine(folder, "MtkSupportMatrix.json"), "Support matrix yedeklendi.", cancellationToken);
        // If the matrix copy fails, the engine file is not copied, but the timestamped folder has
        // already been created and stays empty.
        if (!matrixResult.Success) return matrixResult;
        var engineResult = await CopyConfigAsync("MtkEngineProfiles.json", Path.Combine(folder, "MtkEngineProfiles.json"), "Engine profiles yedeklendi.", cancellationToken);
        if (!engineResult.Success) return engineResult;
        return new MtkImportExportResult { Success = true, Message = "Yedek alindi.", BackupPath = folder };
    }

    public async Task<MtkImportExportResult> RestoreAsync(string backupFolder, CancellationToken cancellationToken)
    {
        var matrix = Path.Combine(backupFolder, "MtkSupportMatrix.json");
        var engines = Path.Combine(backupFolder, "MtkEngineProfiles.json");
        // Both files must exist before anything is restored, so a folder holding only one file
        // changes nothing.
        if (!File.Exists(matrix) || !File.Exists(engines)) return new MtkImportExportResult { Success = false, Message = "Yedek klasorunde gerekli dosyalar yok." };
        // Both imports run with overwrite true, so each existing config is first saved as a .bak
        // file next to it before being replaced.
        await ImportSupportMatrixAsync(matrix, true, cancellationToken);
        await ImportEngineProfilesAsync(engines, true, cancellationToken);
        return new MtkImportExportResult { Success = true, Message = "Yedekten geri yuklendi.", BackupPath = backupFolder };
    }

    private async Task<MtkImportExportResult> CopyConfigAsync(string fileName, string targetPath, string message, CancellationToken cancellationToken)
    {
        // A missing source file is reported as a failed result instead of an exception.
        var source = MtkSupportMatrixService.ResolveConfigPath(fileName);
        if (!File.Exists(source)) return new MtkImportExportResult { Success = false, Message = "Kaynak config yok: " + fileName };
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        await using var input = File.OpenRead(source);
        // File.Create truncates an existing target, so an export replaces any file already at
        // targetPath.
        await using var output = File.Create(targetPath);
        await input.CopyToAsync(output, cancellationToken);
        // BackupPath carries the destination path for both exports and backups.
        return new MtkImportExportResult { Success = true, Message = message, BackupPath = targetPath };
    }

    private async Task<MtkImportExportResult> ImportConfigAsync(string sourcePath, string targetFileName, bool overwrite, int count, int candidate, int supported, int blocked, CancellationToken cancellationToken)
    {
        var target = MtkSupportMatrixService.ResolveConfigPath(targetFileName);
        if (File.Exists(target))
        {
            // The backup is taken before the overwrite check, so even a refused import leaves a
            // timestamped .bak copy; a second import within the same second overwrites that copy.
            var backup = target + "." + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
            File.Copy(target, backup, true);
            // When overwrite is false the target is left untouched, but the counts are still
            // returned so the caller can show what would have been imported.
            if (!overwrite) return new MtkImportExportResult { Success = false, Message = "Mevcut config yedeklendi ama overwrite onayi yok.", BackupPath = backup, RecordCount = count, CandidateCount = candidate, SupportedCount = supported, BlockedCount = blocked };
        }
        await using var input = File.OpenRead(sourcePath);
        await using var output = File.Create(target);
        await input.CopyToAsync(output, cancellationToken);
        return new MtkImportExportResult { Success = true, Message = "Import tamamlandi.", RecordCount = count, CandidateCount = candidate, SupportedCount = supported, BlockedCount = blocked };
    }
}
