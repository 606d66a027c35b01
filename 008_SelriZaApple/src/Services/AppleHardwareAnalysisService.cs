/*
 * Builds a hardware analysis report for one connected Apple device. It first runs a connection
 * diagnosis and reads basic device info from the provider that diagnosis names as active. It then
 * reads diagnostics, battery and storage from that provider in parallel and, when the UDID is
 * known, from the other provider as well. Raw command outputs are merged into one
 * AppleDiagnosticsRawResult and parsed key/value fields into the AppleDeviceInfoResult; both then
 * feed the battery/storage, connectivity, crash/panic, panic-link, biometric/camera and passive
 * live-test analyses. All steps mutate one shared report object, and every return path ends with
 * ApplyCommonReportFields, so lookups, verification items, warnings and the customer and technical
 * reports are built last.
 */
using SelriZa.Apple.Interfaces;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Orchestrates the Apple cross-platform provider pipeline:
/// Provider Resolver -> ActiveProvider -> Raw Command -> Parser -> DeviceInfoResult.
/// </summary>
public class AppleHardwareAnalysisService : IAppleHardwareAnalysisService
{
    /// <summary>
    /// Collaborators are created once per service instance and reused by every call. The two read
    /// providers are kept as fields so the active one can be matched by ProviderName and the other
    /// one picked as the supplemental source.
    /// </summary>
    private readonly AppleCliToolRunner _toolRunner = new();
    private readonly AppleConnectionDiagnosticService _connectionDiagnosticService = new();
    private readonly LibimobileDeviceReadProvider _libimobiledeviceProvider = new();
    private readonly PyMobileDevice3ReadProvider _pyMobileDevice3Provider = new();
    private readonly AppleBatteryStorageAnalysisService _preAnalysisService = new();
    private readonly AppleConnectivityAnalysisService _connectivityAnalysisService = new();
    private readonly AppleCrashPanicCollectorService _crashPanicCollectorService = new();
    private readonly ApplePanicHardwareLinkService _panicHardwareLinkService = new();
    private readonly AppleBiometricCameraAnalysisService _biometricCameraAnalysisService = new();
    private readonly ApplePanicAnalyzerService _panicAnalyzerService = new();
    private readonly AppleHardwareReportService _reportService = new();
    private readonly AppleVerificationReportService _verificationReportService = new();
    private readonly AppleFaceIdLiveTestService _faceIdLiveTestService = new();

    /// <summary>
    /// Runs the whole pipeline and returns a report on three paths: a limited report when basic
    /// info could not be read, a partial report when a main provider stage is cancelled, and a full
    /// report otherwise. Cancellation during the connection diagnosis or the supplemental stages is
    /// not caught here and reaches the caller.
    /// </summary>
    public async Task<AppleHardwareAnalysisReport> AnalyzeConnectedDeviceAsync(CancellationToken cancellationToken)
    {
        var connectionDiagnostic = await _connectionDiagnosticService.DiagnoseAsync(cancellationToken);
        var toolAvailability = _toolRunner.GetToolAvailability();
        // The spread builds a new list, so provider results appended to the report later do not
        // change the connection diagnostic's own ProviderResults.
        var report = new AppleHardwareAnalysisReport
        {
            ConnectionDiagnostic = connectionDiagnostic,
            ToolAvailability = toolAvailability,
            ActiveProvider = connectionDiagnostic.ActiveProvider,
            ProviderResults = [.. connectionDiagnostic.ProviderResults]
        };

        // Picks the first result that succeeded and whose name equals ActiveProvider, ignoring
        // case. It is null when the active provider failed or no name matches, which sends control
        // to the limited path below.
        var deviceInfoProviderResult = connectionDiagnostic.ProviderResults.FirstOrDefault(item =>
            item.Success && string.Equals(item.ProviderName, connectionDiagnostic.ActiveProvider, StringComparison.OrdinalIgnoreCase));
        var deviceInfo = BuildDeviceInfo(deviceInfoProviderResult, connectionDiagnostic);

        report.DeviceInfo = deviceInfo;
        // A placeholder pre-analysis is set now so the early-return paths still hand
        // ApplyCommonReportFields and the report builders a populated PreAnalysis; the full path
        // replaces it.
        report.PreAnalysis = BuildFallbackPreAnalysis(deviceInfo);
        // Diagnostics data starts with only the basic-info commands; the later stage merges
        // prepend their outputs to the raw text fields.
        report.DiagnosticsData = new AppleDiagnosticsRawResult
        {
            RawCommands = [.. deviceInfoProviderResult?.RawCommands ?? []]
        };
        report.DiagnosticsData.IdeviceInfoRaw = deviceInfoProviderResult?.BasicInfoRaw ?? string.Empty;

        if (deviceInfoProviderResult is null || !deviceInfoProviderResult.Success)
        {
            report.OverallStatus = "Kisitli";
            // FirstNonEmpty takes the first non-blank text, so the connection message wins over
            // the device-info error, and the fixed Turkish text is used only when both are blank.
            report.Summary = FirstNonEmpty(connectionDiagnostic.OverallMessage, deviceInfo.ErrorMessage, "Apple cihaz bilgisi okunamadi.");
            report.RawDiagnostics = BuildRawDiagnostics(deviceInfo, toolAvailability, report.DiagnosticsData, connectionDiagnostic, report.ProviderResults);
            ApplyCommonReportFields(report);
            return report;
        }

        // Any provider name other than the pymobiledevice3 provider's name falls back to the
        // libimobiledevice provider, so the later stages always have a provider to call.
        var activeProvider = string.Equals(deviceInfoProviderResult.ProviderName, _pyMobileDevice3Provider.ProviderName, StringComparison.OrdinalIgnoreCase)
            ? (IAppleReadProvider)_pyMobileDevice3Provider
            : _libimobiledeviceProvider;
        AppleProviderReadResult diagnosticsResult;
        AppleProviderReadResult batteryResult;
        AppleProviderReadResult storageResult;
        try
        {
            // The three stages start together with the caller's token; TryRunProviderStageAsync
            // turns ordinary exceptions into failed results and lets only cancellation escape.
            var diagnosticsTask = TryRunProviderStageAsync(activeProvider.ProviderName, deviceInfo.UniqueDeviceId, "Diagnostics", token => activeProvider.TryReadDiagnosticsAsync(deviceInfo.UniqueDeviceId, token), cancellationToken);
            var batteryTask = TryRunProviderStageAsync(activeProvider.ProviderName, deviceInfo.UniqueDeviceId, "Battery", token => activeProvider.TryReadBatteryAsync(deviceInfo.UniqueDeviceId, token), cancellationToken);
            var storageTask = TryRunProviderStageAsync(activeProvider.ProviderName, deviceInfo.UniqueDeviceId, "Storage", token => activeProvider.TryReadStorageAsync(deviceInfo.UniqueDeviceId, token), cancellationToken);

            // After WhenAll returns, every task has completed, so reading Result does not block; a
            // cancellation in any stage makes WhenAll throw into the catch below.
            await Task.WhenAll(diagnosticsTask, batteryTask, storageTask);
            diagnosticsResult = diagnosticsTask.Result;
            batteryResult = batteryTask.Result;
            storageResult = storageTask.Result;
        }
        catch (OperationCanceledException)
        {
            // Basic info was read but the stage outputs are discarded here, so DiagnosticsData
            // still holds only the basic-info commands when the raw diagnostics dictionary is
            // built.
            report.OverallStatus = "Kismi Okuma";
            report.Summary = "Temel cihaz bilgileri okundu. Gelistirilmis diagnostics adimi zaman asimina ugradi veya iptal edildi.";
            report.PreAnalysis = BuildFallbackPreAnalysis(deviceInfo);
            report.PreAnalysis.OverallStatus = "Kismi Okuma";
            report.PreAnalysis.Summary = report.Summary;
            report.RawDiagnostics = BuildRawDiagnostics(deviceInfo, toolAvailability, report.DiagnosticsData, connectionDiagnostic, report.ProviderResults);
            ApplyCommonReportFields(report);
            return report;
        }

        // Failed stage results are still added, so the raw diagnostics list every attempt.
        report.ProviderResults.Add(diagnosticsResult);
        report.ProviderResults.Add(batteryResult);
        report.ProviderResults.Add(storageResult);
        // Merges run diagnostics, battery, storage in that order; because each merge prepends its
        // text, storage output ends up at the top of IORegistryRaw and battery output above
        // diagnostics output in DiagnosticsRaw.
        MergeProviderResultIntoDiagnostics(report.DiagnosticsData, diagnosticsResult);
        MergeProviderResultIntoDiagnostics(report.DiagnosticsData, batteryResult);
        MergeProviderResultIntoDiagnostics(report.DiagnosticsData, storageResult);

        var supplementalResults = Array.Empty<AppleProviderReadResult>();
        var supplementalProvider = ResolveSupplementalProvider(activeProvider);
        // NormalizeEmptyValues has already turned a blank UDID into "Unknown", so both checks are
        // needed to skip the supplemental provider when no UDID was found.
        if (supplementalProvider is not null &&
            !string.IsNullOrWhiteSpace(deviceInfo.UniqueDeviceId) &&
            !string.Equals(deviceInfo.UniqueDeviceId, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            // Stage names carry the provider name, so a failure reads as, for example,
            // "<provider>-BatteryFailed" in FailureStage.
            supplementalResults = await Task.WhenAll(
                TryRunProviderStageAsync(supplementalProvider.ProviderName, deviceInfo.UniqueDeviceId, $"{supplementalProvider.ProviderName}-Diagnostics", token => supplementalProvider.TryReadDiagnosticsAsync(deviceInfo.UniqueDeviceId, token), cancellationToken),
                TryRunProviderStageAsync(supplementalProvider.ProviderName, deviceInfo.UniqueDeviceId, $"{supplementalProvider.ProviderName}-Battery", token => supplementalProvider.TryReadBatteryAsync(deviceInfo.UniqueDeviceId, token), cancellationToken),
                TryRunProviderStageAsync(supplementalProvider.ProviderName, deviceInfo.UniqueDeviceId, $"{supplementalProvider.ProviderName}-Storage", token => supplementalProvider.TryReadStorageAsync(deviceInfo.UniqueDeviceId, token), cancellationToken));

            // Every supplemental result is recorded, but only successful ones reach the merged
            // diagnostics text.
            foreach (var supplementalResult in supplementalResults)
            {
                report.ProviderResults.Add(supplementalResult);
                if (supplementalResult.Success)
                {
                    MergeProviderResultIntoDiagnostics(report.DiagnosticsData, supplementalResult);
                }
            }
        }

        // Device fields are rebuilt from the active provider's output first; the supplemental
        // enrichment then starts from the resulting RawInfo, so its values overwrite
        // active-provider values on key collisions.
        EnrichDeviceInfoFromProvider(deviceInfo, deviceInfoProviderResult, diagnosticsResult, batteryResult, storageResult);
        if (supplementalResults.Any(item => item.Success))
        {
            EnrichDeviceInfoFromSupplementalProvider(deviceInfo, supplementalResults);
        }

        // Both analyses read the fully merged DiagnosticsData, which is why they run only after
        // every merge and enrichment above.
        var preAnalysis = _preAnalysisService.Analyze(deviceInfo, report.DiagnosticsData);
        preAnalysis.Connectivity = _connectivityAnalysisService.Analyze(deviceInfo, report.DiagnosticsData);
        report.PreAnalysis = preAnalysis;

        try
        {
            // The linked source stops on the caller's cancellation or after five seconds,
            // whichever comes first, and that budget covers both collection and panic parsing.
            using var collectorCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            collectorCts.CancelAfter(TimeSpan.FromSeconds(5));
            preAnalysis.CrashPanicCollection = await _crashPanicCollectorService.CollectAsync(deviceInfo, collectorCts.Token);
            // The collector's summary is copied into the diagnostics data so the raw diagnostics
            // dictionary and reports carry it.
            report.DiagnosticsData.CrashReportRawSummary = preAnalysis.CrashPanicCollection.RawSummary;
            ApplyCrashPanicStatus(deviceInfo, preAnalysis.CrashPanicCollection);
            // Panic parsing needs the collection result, and the hardware link needs both, so
            // these calls stay in this order.
            var panicParseResult = await AnalyzeLatestPanicAsync(preAnalysis.CrashPanicCollection, collectorCts.Token);
            preAnalysis.PanicHardwareLink = _panicHardwareLinkService.Analyze(preAnalysis.CrashPanicCollection, panicParseResult);
            preAnalysis.BiometricCamera = _biometricCameraAnalysisService.Analyze(
                deviceInfo,
                report.DiagnosticsData,
                preAnalysis.CrashPanicCollection,
                preAnalysis.PanicHardwareLink);
        }
        catch (OperationCanceledException)
        {
            // A timeout or caller cancellation here is absorbed as a warning and the analysis
            // continues with whatever sub-results were set before it.
            if (!preAnalysis.Warnings.Contains("Crash/Panic toplama zaman asimina ugradi.", StringComparer.OrdinalIgnoreCase))
            {
                preAnalysis.Warnings.Add("Crash/Panic toplama zaman asimina ugradi.");
            }
        }
        catch
        {
            // Any other failure in collection or its follow-up analyses is likewise turned into a
            // warning instead of failing the report.
            if (!preAnalysis.Warnings.Contains("Crash/Panic baglantisi kisitli.", StringComparer.OrdinalIgnoreCase))
            {
                preAnalysis.Warnings.Add("Crash/Panic baglantisi kisitli.");
            }
        }

        // Rebuilds the pre-analysis warnings, combined status and summary from the sub-results;
        // the biometric and camera updates that follow change those sections but are made after
        // this status is computed.
        NormalizePreAnalysis(preAnalysis);
        // The live-test result is derived from the report as built so far, so it must run after
        // the pre-analysis is complete and before the biometric sync reads it.
        report.FaceIdLiveTest = _faceIdLiveTestService.AnalyzePassiveSignals(report);
        SyncBiometricSummaryWithLiveTest(report);
        PromotePassiveCameraStatus(report);
        // Overall status and summary depend on the normalized pre-analysis and on whether the
        // connection diagnosis reported "Ready".
        report.OverallStatus = BuildOverallStatus(deviceInfo, preAnalysis, connectionDiagnostic);
        report.Summary = BuildSummary(deviceInfo, preAnalysis, connectionDiagnostic);
        // Built after all merges because the dictionary holds references to the diagnostics text
        // and lists as they stand now.
        report.RawDiagnostics = BuildRawDiagnostics(deviceInfo, toolAvailability, report.DiagnosticsData, connectionDiagnostic, report.ProviderResults);
        ApplyCommonReportFields(report);
        return report;
    }

    /// <summary>
    /// Runs only the connection diagnosis and maps the active provider's basic result, skipping
    /// every diagnostics stage and analysis.
    /// </summary>
    public async Task<AppleDeviceInfoResult> ReadDeviceInfoAsync(CancellationToken cancellationToken)
    {
        var connectionDiagnostic = await _connectionDiagnosticService.DiagnoseAsync(cancellationToken);
        var providerResult = connectionDiagnostic.ProviderResults.FirstOrDefault(item =>
            item.Success && string.Equals(item.ProviderName, connectionDiagnostic.ActiveProvider, StringComparison.OrdinalIgnoreCase));
        return BuildDeviceInfo(providerResult, connectionDiagnostic);
    }

    /// <summary>
    /// Re-applies the biometric sync and passive camera promotion to an existing report, for
    /// example after its FaceIdLiveTest has been replaced. A null report is ignored, and
    /// verification items and text reports are not rebuilt here.
    /// </summary>
    public void ApplyFaceIdLiveTestSummary(AppleHardwareAnalysisReport report)
    {
        if (report is null)
        {
            return;
        }

        SyncBiometricSummaryWithLiveTest(report);
        PromotePassiveCameraStatus(report);
    }

    /// <summary>
    /// Builds device info from the connection diagnosis and, when present, one provider result.
    /// With no result it returns early with only connection statuses and the connection commands,
    /// leaving text fields unnormalized.
    /// </summary>
    private AppleDeviceInfoResult BuildDeviceInfo(AppleProviderReadResult? providerResult, AppleConnectionDiagnosticResult connectionDiagnostic)
    {
        // MobileGestalt, IORegistry, gas gauge and NAND statuses start as "Bekleniyor" and are
        // replaced only by the enrichment steps. Pairing counts as true only for PairStatus
        // "Hazir" and trust only for TrustStatus "Trusted", both ignoring case.
        var deviceInfo = new AppleDeviceInfoResult
        {
            ActiveProvider = connectionDiagnostic.ActiveProvider,
            ToolsStatus = connectionDiagnostic.RequiredToolsStatus,
            IdeviceInfoStatus = connectionDiagnostic.IdeviceInfoStatus,
            DiagnosticsStatus = connectionDiagnostic.DiagnosticsStatus,
            MobileGestaltStatus = "Bekleniyor",
            IORegistryStatus = "Bekleniyor",
            DiagnosticsGasGaugeStatus = "Bekleniyor",
            DiagnosticsNandStatus = "Bekleniyor",
            CrashPanicStatus = connectionDiagnostic.CrashReportStatus,
            ReadOverallStatus = providerResult?.Success == true ? "Kismi Okuma" : "Okuma Basarisiz",
            UniqueDeviceId = FirstNonEmpty(providerResult?.Udid ?? string.Empty, connectionDiagnostic.DeviceUdid),
            ConnectionMode = connectionDiagnostic.ConnectionMode,
            IsPaired = string.Equals(connectionDiagnostic.PairStatus, "Hazir", StringComparison.OrdinalIgnoreCase),
            IsTrusted = string.Equals(connectionDiagnostic.TrustStatus, "Trusted", StringComparison.OrdinalIgnoreCase),
            ErrorMessage = providerResult?.Success == true
                ? string.Empty
                : FirstNonEmpty(connectionDiagnostic.OverallMessage, connectionDiagnostic.ErrorMessage)
        };

        // Connection commands come first in RawCommands, then the provider's own commands.
        deviceInfo.RawCommands.AddRange(connectionDiagnostic.RawCommandResults);

        if (providerResult is null)
        {
            return deviceInfo;
        }

        deviceInfo.RawCommands.AddRange(providerResult.RawCommands);
        // A case-insensitive copy, so later RawInfo writes do not change the provider's
        // ParsedFields and lookups ignore key case.
        deviceInfo.RawInfo = new Dictionary<string, string>(providerResult.ParsedFields, StringComparer.OrdinalIgnoreCase);
        // Mapping, normalization and missing-field detection must run in this order: MissingFields
        // treats "Unknown" from normalization as missing.
        MapFields(deviceInfo, providerResult.ParsedFields);
        NormalizeEmptyValues(deviceInfo);
        PopulateMissingFields(deviceInfo);
        // Example: a successful read whose MissingFields lists only "BasebandVersion" gets "Kismi
        // Okuma"; an empty list gives "Okuma Basarili".
        deviceInfo.ReadOverallStatus = providerResult.Success
            ? deviceInfo.MissingFields.Count == 0 ? "Okuma Basarili" : "Kismi Okuma"
            : "Okuma Basarisiz";
        return deviceInfo;
    }

    /// <summary>
    /// Folds one provider result into the shared diagnostics record. Command outputs are routed by
    /// the command text, then the result's own raw fields are prepended, and IsAvailable is
    /// recomputed.
    /// </summary>
    private void MergeProviderResultIntoDiagnostics(AppleDiagnosticsRawResult diagnosticsData, AppleProviderReadResult providerResult)
    {
        diagnosticsData.RawCommands.AddRange(providerResult.RawCommands);

        // Commands with blank output are skipped, so an empty run never overwrites or adds a
        // section.
        foreach (var command in providerResult.RawCommands)
        {
            if (string.IsNullOrWhiteSpace(command.StdOut))
            {
                continue;
            }

            // Branches are tested in order and only the first match is used, so a "diagnostics mg"
            // command lands in MobileGestaltRaw, not in DiagnosticsRaw.
            if (command.Command.Contains("mobilegestalt", StringComparison.OrdinalIgnoreCase) ||
                command.Command.Contains("diagnostics mg", StringComparison.OrdinalIgnoreCase))
            {
                // New output goes first and the earlier text follows under an "Existing" label.
                // Example: existing "A", new "B" gives "[MobileGestalt]", "B", a blank line,
                // "[Existing]", "A".
                diagnosticsData.MobileGestaltRaw = CombineRawParts(
                    ("MobileGestalt", command.StdOut),
                    ("Existing", diagnosticsData.MobileGestaltRaw));
            }
            else if (command.Command.Contains("ioreg", StringComparison.OrdinalIgnoreCase) ||
                     command.Command.Contains("ioregistry", StringComparison.OrdinalIgnoreCase))
            {
                diagnosticsData.IORegistryRaw = CombineRawParts(
                    ("IORegistry", command.StdOut),
                    ("Existing", diagnosticsData.IORegistryRaw));
            }
            else if (command.Command.Contains("disk_usage", StringComparison.OrdinalIgnoreCase) ||
                     (command.Command.Contains("lockdown get", StringComparison.OrdinalIgnoreCase) && command.Command.Contains("com.apple.disk_usage", StringComparison.OrdinalIgnoreCase)))
            {
                // Unlike the text sections, the disk usage domain is replaced, so the last
                // matching command's output is kept.
                diagnosticsData.IdeviceInfoDomains["com.apple.disk_usage"] = command.StdOut;
            }
            else if (command.Command.Contains("diagnostics", StringComparison.OrdinalIgnoreCase) ||
                     command.Command.Contains("battery single", StringComparison.OrdinalIgnoreCase))
            {
                // Any other command containing "diagnostics", or the battery single command, is
                // added to the general diagnostics text.
                diagnosticsData.DiagnosticsRaw = CombineRawParts(
                    ("Diagnostics", command.StdOut),
                    ("Existing", diagnosticsData.DiagnosticsRaw));
            }
        }

        // The result's parsed raw fields are added even when matching command outputs were already
        // routed above.
        if (!string.IsNullOrWhiteSpace(providerResult.DiagnosticsRaw))
        {
            diagnosticsData.DiagnosticsRaw = CombineRawParts(("ProviderDiagnostics", providerResult.DiagnosticsRaw), ("Existing", diagnosticsData.DiagnosticsRaw));
        }

        if (!string.IsNullOrWhiteSpace(providerResult.BatteryRaw))
        {
            diagnosticsData.DiagnosticsRaw = CombineRawParts(("Battery", providerResult.BatteryRaw), ("Existing", diagnosticsData.DiagnosticsRaw));
        }

        // Storage raw output is stored in IORegistryRaw, not in a separate storage field.
        if (!string.IsNullOrWhiteSpace(providerResult.StorageRaw))
        {
            diagnosticsData.IORegistryRaw = CombineRawParts(("Storage", providerResult.StorageRaw), ("Existing", diagnosticsData.IORegistryRaw));
        }

        // Availability depends only on the three text sections; the disk usage domain alone leaves
        // it false.
        diagnosticsData.IsAvailable = !string.IsNullOrWhiteSpace(diagnosticsData.DiagnosticsRaw) ||
                                      !string.IsNullOrWhiteSpace(diagnosticsData.IORegistryRaw) ||
                                      !string.IsNullOrWhiteSpace(diagnosticsData.MobileGestaltRaw);
    }

    /// <summary>
    /// Builds one key/value map from basic info and the three stage outputs, copies it into
    /// RawInfo, remaps the device fields, and sets the four per-source read statuses.
    /// </summary>
    private void EnrichDeviceInfoFromProvider(
        AppleDeviceInfoResult deviceInfo,
        AppleProviderReadResult basicInfo,
        AppleProviderReadResult diagnosticsResult,
        AppleProviderReadResult batteryResult,
        AppleProviderReadResult storageResult)
    {
        // Later sources overwrite earlier ones for the same key, ignoring case: storage values
        // beat battery, battery beats diagnostics, diagnostics beats basic info.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        MergeParsed(merged, basicInfo.ParsedFields);
        MergeParsed(merged, _toolRunner.ParseStructuredOutput(diagnosticsResult.DiagnosticsRaw));
        MergeParsed(merged, _toolRunner.ParseStructuredOutput(batteryResult.BatteryRaw));
        MergeParsed(merged, _toolRunner.ParseStructuredOutput(storageResult.StorageRaw));

        // RawInfo keeps keys from earlier reads that are absent here and takes the merged value
        // for shared keys.
        foreach (var pair in merged)
        {
            deviceInfo.RawInfo[pair.Key] = pair.Value;
        }

        // MapFields overwrites each mapped field, so basic info is included in the merge to keep
        // fields that only the basic read supplied.
        MapFields(deviceInfo, merged);
        NormalizeEmptyValues(deviceInfo);
        PopulateMissingFields(deviceInfo);
        // Replaces the connection-level diagnostics status with this stage's outcome.
        deviceInfo.DiagnosticsStatus = diagnosticsResult.Success ? "Okundu" : "Basarisiz";
        // MobileGestalt counts as read only when a diagnostics command containing "mobilegestalt"
        // returned non-blank output.
        deviceInfo.MobileGestaltStatus = diagnosticsResult.RawCommands.Any(command => command.Command.Contains("mobilegestalt", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(command.StdOut))
            ? "Okundu"
            : "Okunamadi";
        deviceInfo.IORegistryStatus = diagnosticsResult.RawCommands.Any(command => command.Command.Contains("ioreg", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(command.StdOut)) ||
                                      storageResult.RawCommands.Any(command => command.Command.Contains("ioreg", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(command.StdOut))
            ? "Okundu"
            : "Okunamadi";
        // Gas gauge and NAND statuses depend only on whether the battery and storage results carry
        // non-blank raw text.
        deviceInfo.DiagnosticsGasGaugeStatus = !string.IsNullOrWhiteSpace(batteryResult.BatteryRaw) ? "Okundu" : "Okunamadi";
        deviceInfo.DiagnosticsNandStatus = !string.IsNullOrWhiteSpace(storageResult.StorageRaw) ? "Okundu" : "Okunamadi";
    }

    /// <summary>
    /// Applies successful supplemental results on top of what is already known. Statuses are only
    /// raised to "Okundu" and never lowered, so a failed supplemental read leaves the active
    /// provider's statuses as they are.
    /// </summary>
    private void EnrichDeviceInfoFromSupplementalProvider(
        AppleDeviceInfoResult deviceInfo,
        IEnumerable<AppleProviderReadResult> supplementalResults)
    {
        // Starting from RawInfo means MapFields sees every key read so far, not only the
        // supplemental ones.
        var merged = new Dictionary<string, string>(deviceInfo.RawInfo, StringComparer.OrdinalIgnoreCase);
        foreach (var result in supplementalResults.Where(item => item.Success))
        {
            MergeParsed(merged, result.ParsedFields);
            MergeParsed(merged, _toolRunner.ParseStructuredOutput(result.DiagnosticsRaw));
            MergeParsed(merged, _toolRunner.ParseStructuredOutput(result.BatteryRaw));
            MergeParsed(merged, _toolRunner.ParseStructuredOutput(result.StorageRaw));
        }

        foreach (var pair in merged)
        {
            deviceInfo.RawInfo[pair.Key] = pair.Value;
        }

        // MapFields keeps an existing UniqueDeviceId, including the placeholder "Unknown", ahead
        // of any UDID key found in the merged map.
        MapFields(deviceInfo, merged);
        NormalizeEmptyValues(deviceInfo);
        PopulateMissingFields(deviceInfo);

        // Here any non-blank supplemental diagnostics text marks MobileGestalt as read, without
        // checking command names.
        if (supplementalResults.Any(item => item.Success && !string.IsNullOrWhiteSpace(item.DiagnosticsRaw)))
        {
            deviceInfo.MobileGestaltStatus = "Okundu";
        }

        if (supplementalResults.Any(item => item.Success && item.RawCommands.Any(command => command.Command.Contains("ioregistry", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(command.StdOut))))
        {
            deviceInfo.IORegistryStatus = "Okundu";
        }

        if (supplementalResults.Any(item => item.Success && !string.IsNullOrWhiteSpace(item.BatteryRaw)))
        {
            deviceInfo.DiagnosticsGasGaugeStatus = "Okundu";
        }

        if (supplementalResults.Any(item => item.Success && !string.IsNullOrWhiteSpace(item.StorageRaw)))
        {
            deviceInfo.DiagnosticsNandStatus = "Okundu";
        }
    }

    /// <summary>
    /// Finishes every return path. Model lookup and NAND details are built first because
    /// verification items use them; online-required items derive from those items; warnings are
    /// gathered next so the customer and technical reports built last include them.
    /// </summary>
    private void ApplyCommonReportFields(AppleHardwareAnalysisReport report)
    {
        report.ModelLookup = _verificationReportService.BuildModelLookup(report.DeviceInfo);
        report.NandDetails = _verificationReportService.BuildNandDetails(report.DeviceInfo, report.DiagnosticsData);
        report.VerificationItems = _verificationReportService.BuildVerificationItems(report, report.NandDetails, report.ModelLookup, report.FaceIdLiveTest);
        report.OnlineRequiredItems = _verificationReportService.BuildOnlineRequiredItems(report.VerificationItems);

        // The tool message is added without a duplicate check; every later source is added only
        // when not already present, ignoring case.
        if (!string.IsNullOrWhiteSpace(report.ToolAvailability.Message))
        {
            report.Warnings.Add(report.ToolAvailability.Message);
        }

        // Connection message, then the connection diagnostic's suggestions, then diagnostics
        // warnings, then pre-analysis warnings: this order sets the order of report.Warnings.
        if (!string.IsNullOrWhiteSpace(report.ConnectionDiagnostic.OverallMessage) &&
            !report.Warnings.Contains(report.ConnectionDiagnostic.OverallMessage, StringComparer.OrdinalIgnoreCase))
        {
            report.Warnings.Add(report.ConnectionDiagnostic.OverallMessage);
        }

        foreach (var fix in report.ConnectionDiagnostic.SuggestedFixes)
        {
            if (!report.Warnings.Contains(fix, StringComparer.OrdinalIgnoreCase))
            {
                report.Warnings.Add(fix);
            }
        }

        foreach (var warning in report.DiagnosticsData.Warnings)
        {
            if (!report.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
            {
                report.Warnings.Add(warning);
            }
        }

        foreach (var warning in report.PreAnalysis.Warnings)
        {
            if (!report.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
            {
                report.Warnings.Add(warning);
            }
        }

        report.CustomerReport = _reportService.BuildCustomerReport(report);
        report.TechnicalReport = _reportService.BuildTechnicalReport(report, "");
    }

    /// <summary>
    /// Copies every pair into target; on a key clash the source value replaces the existing one.
    /// </summary>
    private static void MergeParsed(Dictionary<string, string> target, Dictionary<string, string> source)
    {
        foreach (var pair in source)
        {
            target[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Returns the provider that is not active: libimobiledevice when pymobiledevice3 is active,
    /// and pymobiledevice3 for any other name.
    /// </summary>
    private IAppleReadProvider? ResolveSupplementalProvider(IAppleReadProvider activeProvider)
    {
        if (string.Equals(activeProvider.ProviderName, _pyMobileDevice3Provider.ProviderName, StringComparison.OrdinalIgnoreCase))
        {
            return _libimobiledeviceProvider;
        }

        return _pyMobileDevice3Provider;
    }

    /// <summary>
    /// Lifts the passive biometric results using the live-test result. Statuses move only toward
    /// "Normal" or from the unreadable state to "Kontrol Gerek", and the overall biometric status
    /// and summary are then recomputed. Returns early when either part is missing.
    /// </summary>
    private static void SyncBiometricSummaryWithLiveTest(AppleHardwareAnalysisReport report)
    {
        var liveTest = report.FaceIdLiveTest;
        var biometricCamera = report.PreAnalysis.BiometricCamera;
        if (liveTest is null || biometricCamera is null)
        {
            return;
        }

        // For models IsFaceIdOnlyModel accepts, the TouchId status is forced to "Desteklenmiyor"
        // before the statuses are combined.
        if (IsFaceIdOnlyModel(report.DeviceInfo?.ProductType))
        {
            biometricCamera.TouchIdStatus = "Desteklenmiyor";
        }

        // A live test with overall status "Normal" also marks each of its three sub-statuses
        // "Normal", and it mutates the live-test object itself.
        if (string.Equals(liveTest.Status, "Normal", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPositiveLiveStatus(liveTest.FaceIdStatus))
            {
                liveTest.FaceIdStatus = "Normal";
            }

            if (!IsPositiveLiveStatus(liveTest.InfraredCameraStatus))
            {
                liveTest.InfraredCameraStatus = "Normal";
            }

            if (!IsPositiveLiveStatus(liveTest.InfraredDotMatrixStatus))
            {
                liveTest.InfraredDotMatrixStatus = "Normal";
            }
        }

        // A positive FaceId live status sets the biometric FaceId status to "Normal" whatever it
        // was before.
        if (IsPositiveLiveStatus(liveTest.FaceIdStatus))
        {
            biometricCamera.FaceIdStatus = "Normal";
        }

        if (IsPositiveLiveStatus(liveTest.InfraredCameraStatus) || IsPositiveLiveStatus(liveTest.InfraredDotMatrixStatus))
        {
            biometricCamera.TrueDepthStatus = "Normal";
        }

        // The front camera is promoted only from "Kisitli / Okunamadi", so an existing "Kontrol
        // Gerek" or "Sorun Suphesi" stays.
        if (IsPositiveLiveStatus(liveTest.InfraredCameraStatus) &&
            string.Equals(biometricCamera.FrontCameraStatus, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
        {
            biometricCamera.FrontCameraStatus = "Normal";
        }

        // A "Kontrol Gerek" live result replaces only an unreadable passive status, so it never
        // overrides a passive "Normal".
        if (string.Equals(liveTest.FaceIdStatus, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(biometricCamera.FaceIdStatus, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
        {
            biometricCamera.FaceIdStatus = "Kontrol Gerek";
        }

        if (string.Equals(liveTest.InfraredCameraStatus, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(biometricCamera.TrueDepthStatus, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
        {
            biometricCamera.TrueDepthStatus = "Kontrol Gerek";
        }

        // Live-test evidence is appended without duplicates, ignoring case.
        foreach (var evidence in liveTest.EvidenceLines)
        {
            if (!biometricCamera.EvidenceLines.Contains(evidence, StringComparer.OrdinalIgnoreCase))
            {
                biometricCamera.EvidenceLines.Add(evidence);
            }
        }

        // Example: FaceId "Normal", TrueDepth "Kisitli / Okunamadi", TouchId "Desteklenmiyor"
        // combine to "Normal", because one "Normal" outranks unsupported and unreadable values.
        biometricCamera.BiometricOverallStatus = CombineBiometricStatuses(
            biometricCamera.FaceIdStatus,
            biometricCamera.TrueDepthStatus,
            biometricCamera.TouchIdStatus);
        // CameraOverallStatus is not recomputed here; PromotePassiveCameraStatus rebuilds it and
        // the summary when it finds a camera node.
        biometricCamera.Summary = $"Biometric: {biometricCamera.BiometricOverallStatus}. Kamera: {biometricCamera.CameraOverallStatus}.";
    }

    /// <summary>
    /// Marks unreadable front and rear camera statuses "Normal" when the IORegistry text shows a
    /// camera node or capability key; without such a trace nothing changes.
    /// </summary>
    private static void PromotePassiveCameraStatus(AppleHardwareAnalysisReport report)
    {
        var camera = report.PreAnalysis?.BiometricCamera;
        if (camera is null)
        {
            return;
        }

        // IORegistryRaw also contains prepended storage output, so a match can come from any
        // section merged into it.
        var ioregistry = report.DiagnosticsData?.IORegistryRaw ?? string.Empty;
        var hasCameraNode = ioregistry.Contains("\"name\": \"camera\"", StringComparison.OrdinalIgnoreCase) ||
                            ioregistry.Contains("RearFacingCameraCapability", StringComparison.OrdinalIgnoreCase) ||
                            ioregistry.Contains("FrontFacingCameraCapability", StringComparison.OrdinalIgnoreCase);
        if (!hasCameraNode)
        {
            return;
        }

        // Only the "Kisitli / Okunamadi" status is promoted; an escalated camera status is kept.
        if (string.Equals(camera.FrontCameraStatus, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
        {
            camera.FrontCameraStatus = "Normal";
        }

        if (string.Equals(camera.RearCameraStatus, "Kisitli / Okunamadi", StringComparison.OrdinalIgnoreCase))
        {
            camera.RearCameraStatus = "Normal";
        }

        if (!camera.EvidenceLines.Contains("IODeviceTree / Camera donanim izi bulundu.", StringComparer.OrdinalIgnoreCase))
        {
            camera.EvidenceLines.Add("IODeviceTree / Camera donanim izi bulundu.");
        }

        // Example: front promoted to "Normal" and rear "Kontrol Gerek" combine to "Kontrol Gerek".
        camera.CameraOverallStatus = CombineBiometricStatuses(camera.FrontCameraStatus, camera.RearCameraStatus);
        camera.Summary = $"Biometric: {camera.BiometricOverallStatus}. Kamera: {camera.CameraOverallStatus}.";
    }

    /// <summary>
    /// Decides from the product type string alone. Non-iPhone or blank values give false; a few
    /// exact identifiers are listed; otherwise the number before the comma must be at least 11.
    /// </summary>
    private static bool IsFaceIdOnlyModel(string? productType)
    {
        if (string.IsNullOrWhiteSpace(productType))
        {
            return false;
        }

        var normalized = productType.Trim();
        if (!normalized.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // These two identifiers return true even though their leading number is below 11.
        if (normalized.Equals("iPhone10,3", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("iPhone10,6", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // These three return false even though their leading number is 11 or more.
        if (normalized.Equals("iPhone12,8", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("iPhone14,6", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("iPhone17,3", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: "iPhone13,2" leaves "13,2", is cut to "13", parses to 13 and returns true;
        // "iPhone9,1" gives 9 and false.
        var raw = normalized["iPhone".Length..];
        var commaIndex = raw.IndexOf(',');
        if (commaIndex > 0)
        {
            raw = raw[..commaIndex];
        }

        // A value that does not parse gives false; for "iPhone,1" the comma is at index 0, no cut
        // happens, and ",1" fails to parse.
        return int.TryParse(raw, out var generation) && generation >= 11;
    }

    /// <summary>
    /// Only "Normal", ignoring case, counts as positive; null gives false.
    /// </summary>
    private static bool IsPositiveLiveStatus(string? value)
        => string.Equals(value, "Normal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the strongest status: "Sorun Suphesi", then "Kontrol Gerek", then any "Normal", then
    /// "Desteklenmiyor", else "Kisitli / Okunamadi". Unlike CombineStatuses, a single "Normal" is
    /// enough, so ("Normal", "Okunamadi") gives "Normal".
    /// </summary>
    private static string CombineBiometricStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
        {
            return "Sorun Suphesi";
        }

        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
        {
            return "Kontrol Gerek";
        }

        if (statuses.Any(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase)))
        {
            return "Normal";
        }

        if (statuses.Any(status => string.Equals(status, "Desteklenmiyor", StringComparison.OrdinalIgnoreCase)))
        {
            return "Desteklenmiyor";
        }

        return "Kisitli / Okunamadi";
    }

    /// <summary>
    /// Wraps one provider stage so ordinary failures become a failed result instead of faulting the
    /// parallel WhenAll.
    /// </summary>
    private static async Task<AppleProviderReadResult> TryRunProviderStageAsync(string providerName, string udid, string stageName, Func<CancellationToken, Task<AppleProviderReadResult>> stageRunner, CancellationToken cancellationToken)
    {
        try
        {
            return await stageRunner(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell a cancelled or timed-out stage from a
            // failed read.
            throw;
        }
        catch (Exception ex)
        {
            // DeviceFound stays true because a device was already identified; for stage "Storage"
            // FailureStage becomes "StorageFailed".
            return new AppleProviderReadResult
            {
                ProviderName = providerName,
                Udid = udid,
                Success = false,
                DeviceFound = true,
                FailureStage = $"{stageName}Failed",
                ErrorMessage = $"{stageName} okunamadi: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Overwrites each mapped field from the dictionary, taking the first non-blank value among
    /// alternative keys; a field whose keys are all absent becomes empty.
    /// </summary>
    private static void MapFields(AppleDeviceInfoResult target, Dictionary<string, string> rawInfo)
    {
        target.DeviceName = GetValue(rawInfo, "DeviceName");
        target.ProductType = GetValue(rawInfo, "ProductType");
        target.ProductVersion = GetValue(rawInfo, "ProductVersion");
        target.BuildVersion = GetValue(rawInfo, "BuildVersion");
        target.SerialNumber = GetValue(rawInfo, "SerialNumber");
        // An existing UniqueDeviceId takes precedence over both key spellings.
        target.UniqueDeviceId = FirstNonEmpty(target.UniqueDeviceId, GetValue(rawInfo, "UniqueDeviceID"), GetValue(rawInfo, "UniqueDeviceId"));
        target.Ecid = FirstNonEmpty(GetValue(rawInfo, "UniqueChipID"), GetValue(rawInfo, "ChipID"), GetValue(rawInfo, "ECID"));
        // MobileEquipmentIdentifier is a fallback for Imei and the first choice for Meid, so both
        // can hold the same value.
        target.Imei = FirstNonEmpty(GetValue(rawInfo, "InternationalMobileEquipmentIdentity"), GetValue(rawInfo, "IMEI"), GetValue(rawInfo, "MobileEquipmentIdentifier"));
        target.Meid = FirstNonEmpty(GetValue(rawInfo, "MobileEquipmentIdentifier"), GetValue(rawInfo, "MEID"));
        target.ModelNumber = FirstNonEmpty(GetValue(rawInfo, "ModelNumber"), GetValue(rawInfo, "ModelNumberString"), GetValue(rawInfo, "HardwareModel"));
        target.RegionInfo = GetValue(rawInfo, "RegionInfo");
        target.ActivationState = GetValue(rawInfo, "ActivationState");
        target.BasebandVersion = FirstNonEmpty(GetValue(rawInfo, "BasebandVersion"), GetValue(rawInfo, "BasebandFirmwareVersion"));
        target.WifiAddress = FirstNonEmpty(GetValue(rawInfo, "WiFiAddress"), GetValue(rawInfo, "WifiAddress"));
        target.BluetoothAddress = FirstNonEmpty(GetValue(rawInfo, "BluetoothAddress"), GetValue(rawInfo, "BluetoothMACAddress"));
        target.CpuArchitecture = FirstNonEmpty(GetValue(rawInfo, "CPUArchitecture"), GetValue(rawInfo, "CpuArchitecture"), GetValue(rawInfo, "HardwarePlatform"));
        var totalDisk = AppleCliToolRunner.TryParseLong(rawInfo, "TotalDiskCapacity");
        var totalData = AppleCliToolRunner.TryParseLong(rawInfo, "TotalDataCapacity");
        var totalSystem = AppleCliToolRunner.TryParseLong(rawInfo, "TotalSystemCapacity");
        // Example: data 100 and system 20 with no total give 120; data 100 and no system give 100,
        // since the comparison with null is false; no data gives the system value or null.
        target.TotalDiskCapacity = totalDisk
            ?? (totalData > 0 && totalSystem >= 0 ? totalData + totalSystem : totalData ?? totalSystem);
        var availableData = AppleCliToolRunner.TryParseLong(rawInfo, "AmountDataAvailable", "TotalDataAvailable");
        var availableSystem = AppleCliToolRunner.TryParseLong(rawInfo, "TotalSystemAvailable");
        // Available space uses the data values first, then the reserve or explicit available key,
        // then the system value; it stays null when none parse.
        target.AvailableDiskCapacity = availableData
            ?? AppleCliToolRunner.TryParseLong(rawInfo, "AmountDataReserveAvailable", "AvailableDiskCapacity")
            ?? availableSystem;
    }

    /// <summary>
    /// Replaces blank text fields with "Unknown" and trims the rest; capacity fields are left as
    /// they are.
    /// </summary>
    private static void NormalizeEmptyValues(AppleDeviceInfoResult target)
    {
        target.DeviceName = NormalizeValue(target.DeviceName);
        target.ProductType = NormalizeValue(target.ProductType);
        target.ProductVersion = NormalizeValue(target.ProductVersion);
        target.BuildVersion = NormalizeValue(target.BuildVersion);
        target.SerialNumber = NormalizeValue(target.SerialNumber);
        target.UniqueDeviceId = NormalizeValue(target.UniqueDeviceId);
        target.Ecid = NormalizeValue(target.Ecid);
        target.Imei = NormalizeValue(target.Imei);
        target.Meid = NormalizeValue(target.Meid);
        target.ModelNumber = NormalizeValue(target.ModelNumber);
        target.RegionInfo = NormalizeValue(target.RegionInfo);
        target.ActivationState = NormalizeValue(target.ActivationState);
        target.BasebandVersion = NormalizeValue(target.BasebandVersion);
        target.WifiAddress = NormalizeValue(target.WifiAddress);
        target.BluetoothAddress = NormalizeValue(target.BluetoothAddress);
        target.CpuArchitecture = NormalizeValue(target.CpuArchitecture);
    }

    /// <summary>
    /// A missing key gives an empty string, which FirstNonEmpty then skips.
    /// </summary>
    private static string GetValue(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// A connection status other than "Ready", ignoring case, gives "Kisitli". Otherwise the
    /// pre-analysis status passes through when it is "Sorun Suphesi", "Kontrol Gerek" or "Normal",
    /// compared case-sensitively; any other value also gives "Kisitli".
    /// </summary>
    private static string BuildOverallStatus(
        AppleDeviceInfoResult deviceInfo,
        AppleHardwarePreAnalysisResult preAnalysis,
        AppleConnectionDiagnosticResult connectionDiagnostic)
    {
        if (!string.Equals(connectionDiagnostic.Status, "Ready", StringComparison.OrdinalIgnoreCase))
        {
            return "Kisitli";
        }

        if (preAnalysis.OverallStatus == "Sorun Suphesi")
        {
            return "Sorun Suphesi";
        }

        if (preAnalysis.OverallStatus == "Kontrol Gerek")
        {
            return "Kontrol Gerek";
        }

        return preAnalysis.OverallStatus == "Normal" ? "Normal" : "Kisitli";
    }

    /// <summary>
    /// When the connection is not ready the summary is the first non-blank message; otherwise it
    /// names the device and version and appends the pre-analysis summary.
    /// </summary>
    private static string BuildSummary(
        AppleDeviceInfoResult deviceInfo,
        AppleHardwarePreAnalysisResult preAnalysis,
        AppleConnectionDiagnosticResult connectionDiagnostic)
    {
        if (!string.Equals(connectionDiagnostic.Status, "Ready", StringComparison.OrdinalIgnoreCase))
        {
            return FirstNonEmpty(connectionDiagnostic.OverallMessage, deviceInfo.ErrorMessage, "Apple baglanti teshisi tamamlanamadi.");
        }

        // Device name falls back to the product type and then to a fixed text, and a blank version
        // to a fixed text.
        var deviceName = FirstNonEmpty(deviceInfo.DeviceName, deviceInfo.ProductType, "Apple cihaz");
        var version = FirstNonEmpty(deviceInfo.ProductVersion, "bilinmeyen surum");
        var summary = $"{deviceName} okundu. iOS surumu: {version}.";

        if (!string.IsNullOrWhiteSpace(preAnalysis.Summary))
        {
            summary += $" {preAnalysis.Summary}";
        }

        return summary.Trim();
    }

    /// <summary>
    /// Collects raw sources under case-insensitive keys for the report; list and dictionary entries
    /// are references to the live objects, not snapshots.
    /// </summary>
    private static Dictionary<string, object> BuildRawDiagnostics(
        AppleDeviceInfoResult deviceInfo,
        AppleToolAvailabilityResult toolAvailability,
        AppleDiagnosticsRawResult diagnosticsData,
        AppleConnectionDiagnosticResult connectionDiagnostic,
        List<AppleProviderReadResult> providerResults)
    {
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ActiveProvider"] = connectionDiagnostic.ActiveProvider,
            ["ProviderResults"] = providerResults,
            ["ConnectionDiagnostic"] = connectionDiagnostic,
            ["ToolAvailability"] = toolAvailability,
            ["IdeviceInfoRaw"] = diagnosticsData.IdeviceInfoRaw,
            ["IdeviceInfoDomains"] = diagnosticsData.IdeviceInfoDomains,
            ["MobileGestaltRaw"] = diagnosticsData.MobileGestaltRaw,
            ["IORegistryRaw"] = diagnosticsData.IORegistryRaw,
            ["DiagnosticsRaw"] = diagnosticsData.DiagnosticsRaw,
            ["CrashReportRawSummary"] = diagnosticsData.CrashReportRawSummary,
            ["RawCommands"] = diagnosticsData.RawCommands,
            ["ConnectionRawCommands"] = connectionDiagnostic.RawCommandResults,
            ["MissingTools"] = toolAvailability.MissingTools,
            ["Warnings"] = diagnosticsData.Warnings,
            ["DeviceInfoRaw"] = deviceInfo.RawInfo
        };
    }

    /// <summary>
    /// Rebuilds the pre-analysis warnings, combined status and summary from the sub-results,
    /// clearing any warnings added directly to preAnalysis earlier.
    /// </summary>
    private static void NormalizePreAnalysis(AppleHardwarePreAnalysisResult preAnalysis)
    {
        preAnalysis.Warnings.Clear();
        // Battery warnings are taken as they are; each later source adds only warnings not already
        // present, ignoring case.
        preAnalysis.Warnings.AddRange(preAnalysis.Battery.Warnings);
        preAnalysis.Warnings.AddRange(preAnalysis.Storage.Warnings.Where(warning => !preAnalysis.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));
        preAnalysis.Warnings.AddRange(preAnalysis.Connectivity.Warnings.Where(warning => !preAnalysis.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));
        preAnalysis.Warnings.AddRange(preAnalysis.CrashPanicCollection.Warnings.Where(warning => !preAnalysis.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));
        preAnalysis.Warnings.AddRange(preAnalysis.PanicHardwareLink.Warnings.Where(warning => !preAnalysis.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));
        preAnalysis.Warnings.AddRange(preAnalysis.BiometricCamera.Warnings.Where(warning => !preAnalysis.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase)));

        // Battery, storage and connectivity statuses always count; the panic link and camera
        // statuses count only when escalating, and the biometric status when "Normal" or
        // escalating.
        var overallStatuses = new List<string>
        {
            preAnalysis.Battery.Status,
            preAnalysis.Storage.Status,
            preAnalysis.Connectivity.Status
        };

        if (IsEscalatingStatus(preAnalysis.PanicHardwareLink.Status))
        {
            overallStatuses.Add(preAnalysis.PanicHardwareLink.Status);
        }

        if (string.Equals(preAnalysis.BiometricCamera.BiometricOverallStatus, "Normal", StringComparison.OrdinalIgnoreCase) ||
            IsEscalatingStatus(preAnalysis.BiometricCamera.BiometricOverallStatus))
        {
            overallStatuses.Add(preAnalysis.BiometricCamera.BiometricOverallStatus);
        }

        if (IsEscalatingStatus(preAnalysis.BiometricCamera.CameraOverallStatus))
        {
            overallStatuses.Add(preAnalysis.BiometricCamera.CameraOverallStatus);
        }

        // Example: battery "Normal", storage "Normal", connectivity "Okunamadi" give "Kisitli /
        // Okunamadi", since CombineStatuses needs every status to be "Normal".
        preAnalysis.OverallStatus = CombineStatuses(overallStatuses.ToArray());
        // Summaries follow the same inclusion rules as the statuses, and blank parts are dropped
        // before joining with spaces.
        preAnalysis.Summary = string.Join(" ", new[]
        {
            preAnalysis.Battery.Summary,
            preAnalysis.Storage.Summary,
            preAnalysis.Connectivity.Summary,
            IsEscalatingStatus(preAnalysis.PanicHardwareLink.Status) ? preAnalysis.PanicHardwareLink.Summary : string.Empty,
            (preAnalysis.BiometricCamera.BiometricOverallStatus == "Normal" || IsEscalatingStatus(preAnalysis.BiometricCamera.BiometricOverallStatus)) ? preAnalysis.BiometricCamera.Summary : string.Empty
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Parses the newest panic file, or returns null when there is none. Any failure, cancellation
    /// included, becomes a warning on the collection and a null result, so it does not reach the
    /// caller's catch blocks.
    /// </summary>
    private async Task<ApplePanicParseResult?> AnalyzeLatestPanicAsync(AppleCrashPanicCollectionResult collection, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(collection.LatestPanicFile))
        {
            return null;
        }

        try
        {
            // The token is checked once before parsing because AnalyzeFileAsync is called without
            // it.
            cancellationToken.ThrowIfCancellationRequested();
            return await _panicAnalyzerService.AnalyzeFileAsync(collection.LatestPanicFile);
        }
        catch
        {
            if (!collection.Warnings.Contains("Panic analizi kisitli.", StringComparer.OrdinalIgnoreCase))
            {
                collection.Warnings.Add("Panic analizi kisitli.");
            }

            return null;
        }
    }

    /// <summary>
    /// "Sorun Suphesi" outranks "Kontrol Gerek"; "Normal" needs every status to match, so one
    /// unreadable status gives "Kisitli / Okunamadi".
    /// </summary>
    private static string CombineStatuses(params string[] statuses)
    {
        if (statuses.Any(status => string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase)))
        {
            return "Sorun Suphesi";
        }

        if (statuses.Any(status => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase)))
        {
            return "Kontrol Gerek";
        }

        // With an empty array All returns true, so the result would be "Normal".
        if (statuses.All(status => string.Equals(status, "Normal", StringComparison.OrdinalIgnoreCase)))
        {
            return "Normal";
        }

        return "Kisitli / Okunamadi";
    }

    /// <summary>
    /// Only these two values escalate; "Normal", "Okunamadi" and the rest do not.
    /// </summary>
    private static bool IsEscalatingStatus(string status)
        => string.Equals(status, "Kontrol Gerek", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(status, "Sorun Suphesi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins labelled, trimmed, non-blank parts with a blank line between them; zero non-blank
    /// parts give an empty string, so callers can test the result with IsNullOrWhiteSpace.
    /// </summary>
    private static string CombineRawParts(params (string Label, string Value)[] parts)
    {
        var buffer = parts
            .Where(part => !string.IsNullOrWhiteSpace(part.Value))
            .Select(part => $"[{part.Label}]{Environment.NewLine}{part.Value.Trim()}")
            .ToList();

        return buffer.Count == 0 ? string.Empty : string.Join(Environment.NewLine + Environment.NewLine, buffer);
    }

    /// <summary>
    /// Blank input gives "Unknown"; other input is trimmed.
    /// </summary>
    private static string NormalizeValue(string value)
        => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; for ("  ", " a ") it
    /// returns "a", and an all-blank list gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Rebuilds the list from scratch on each call, checking eight text fields and both capacities;
    /// this list decides between "Okuma Basarili" and "Kismi Okuma".
    /// </summary>
    private static void PopulateMissingFields(AppleDeviceInfoResult target)
    {
        // Clearing first keeps repeated enrichment passes from listing a field twice.
        target.MissingFields.Clear();
        AddMissingField(target.MissingFields, target.DeviceName, nameof(target.DeviceName));
        AddMissingField(target.MissingFields, target.ProductType, nameof(target.ProductType));
        AddMissingField(target.MissingFields, target.ProductVersion, nameof(target.ProductVersion));
        AddMissingField(target.MissingFields, target.SerialNumber, nameof(target.SerialNumber));
        AddMissingField(target.MissingFields, target.UniqueDeviceId, "UDID");
        AddMissingField(target.MissingFields, target.BasebandVersion, nameof(target.BasebandVersion));
        AddMissingField(target.MissingFields, target.WifiAddress, "WiFiAddress");
        AddMissingField(target.MissingFields, target.BluetoothAddress, nameof(target.BluetoothAddress));

        if (!target.TotalDiskCapacity.HasValue)
        {
            target.MissingFields.Add(nameof(target.TotalDiskCapacity));
        }

        if (!target.AvailableDiskCapacity.HasValue)
        {
            target.MissingFields.Add(nameof(target.AvailableDiskCapacity));
        }
    }

    /// <summary>
    /// The placeholder "Unknown" from NormalizeValue counts as missing, as does blank text.
    /// </summary>
    private static void AddMissingField(List<string> target, string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value) || string.Equals(value, "Unknown", StringComparison.OrdinalIgnoreCase))
        {
            target.Add(fieldName);
        }
    }

    /// <summary>
    /// Maps the collector's outcome to one crash/panic status: an error message containing "guven"
    /// is tested before one containing "bulunamadi", and any other error gives "Okunamadi".
    /// </summary>
    private static void ApplyCrashPanicStatus(AppleDeviceInfoResult deviceInfo, AppleCrashPanicCollectionResult collection)
    {
        if (!string.IsNullOrWhiteSpace(collection.ErrorMessage))
        {
            if (collection.ErrorMessage.Contains("guven", StringComparison.OrdinalIgnoreCase))
            {
                deviceInfo.CrashPanicStatus = "Trust gerekli";
                return;
            }

            if (collection.ErrorMessage.Contains("bulunamadi", StringComparison.OrdinalIgnoreCase))
            {
                deviceInfo.CrashPanicStatus = "Arac yok";
                return;
            }

            deviceInfo.CrashPanicStatus = "Okunamadi";
            return;
        }

        // With no error, at least one collected file gives "Okundu"; an empty collection gives the
        // no-data status.
        deviceInfo.CrashPanicStatus = collection.CollectedFiles.Count > 0 ? "Okundu" : "Veri cihaz tarafinda donmedi";
    }

    /// <summary>
    /// Builds the placeholder pre-analysis used before or instead of the real one; a blank device
    /// error yields the partial-read status, otherwise the error becomes the summary.
    /// </summary>
    private static AppleHardwarePreAnalysisResult BuildFallbackPreAnalysis(AppleDeviceInfoResult deviceInfo)
    {
        // The nested initializers without new set properties on sub-objects that the constructor
        // must already have created; a null sub-object here would throw.
        return new AppleHardwarePreAnalysisResult
        {
            OverallStatus = string.IsNullOrWhiteSpace(deviceInfo.ErrorMessage) ? "Kismi Okuma" : "Kisitli / Okunamadi",
            Summary = string.IsNullOrWhiteSpace(deviceInfo.ErrorMessage)
                ? "Temel cihaz bilgileri okundu. Gelistirilmis diagnostics verisi tamamlanamadi."
                : deviceInfo.ErrorMessage,
            Battery = { Status = "Okunamadi" },
            Storage = { Status = "Okunamadi" },
            Connectivity = { Status = "Okunamadi" },
            CrashPanicCollection = { Status = "Okunamadi" },
            PanicHardwareLink = { Status = "Okunamadi" },
            BiometricCamera = { BiometricOverallStatus = "Okunamadi", CameraOverallStatus = "Okunamadi" }
        };
    }
}
