/*
 * Builds a single operation log record from the flash outcome and from the window's cached results
 * of earlier steps: plan, confirmation snapshot, external engine options and preview, real-flash
 * gate, write-pipeline dry run, Heimdall plan, lab readiness and self-test. The record is then
 * saved through the operation log service. Scalar fields are filled in one object initializer.
 * Each field prefers the execution result, then the matching cached step result, then a fixed
 * default. Collection fields are filled afterwards by copying the cached lists. The saved path is
 * written back into the result and shown in the window.
 */
using System.Windows;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Views.Samsung;

public partial class SamsungFirmwareFlashWindow : Window
{
    /// <summary>
    /// Reads only fields set by earlier steps, so any step that never ran leaves its fields at
    /// defaults instead of failing. The only change to the caller's data is result.LogFilePath, and
    /// that happens only after a successful save.
    /// </summary>
    private async Task SaveOperationLogAsync(SamsungFlashExecutionResult result, SamsungFlashEngineType engineType)
    {
        try
        {
            // Reusing the confirmation snapshot's id ties this log to the confirmation that
            // preceded it. Without a snapshot a fresh GUID is used, formatted "N" as 32 hex digits
            // with no hyphens.
            var operationId = _lastSnapshot?.OperationId ?? Guid.NewGuid().ToString("N");
            // Fields with a fallback chain prefer the live result over the dry run. For example,
            // if result.AbortReason is None and the dry run recorded a timeout abort, the timeout
            // reason is logged. DeviceDisconnected is an OR, so either source reporting a
            // disconnect sets it. RealWriteRequested depends only on result.RealFlashMode being
            // ExecuteFlash. Build and write-lock fields fall back to the static
            // SamsungEngineWriteLock values when no engine options were cached. HeimdallReady
            // needs VersionOk to be exactly true, so DetectOk is read only when a Heimdall plan
            // result exists.
            var log = new SamsungFlashOperationLog
            {
                OperationId = operationId,
                CreatedAt = DateTime.Now,
                Device = _selectedDetectedDevice,
                RiskLevel = _lastPlan?.RiskLevel ?? SamsungFlashRiskLevel.Low,
                ConfirmationSnapshot = _lastSnapshot,
                ExternalCommandPreview = _lastExternalCommandPreview,
                ExternalEngineOptions = _lastExternalEngineOptions,
                ExternalEngineProfile = _lastExternalCommandPreview?.Profile ?? _lastExternalEngineOptions?.Profile,
                ExternalPreflightResult = _lastExternalCommandPreview?.PreflightResult,
                EngineCrossCheckResult = _lastExternalCommandPreview?.CrossCheckResult,
                RawExternalArgumentCount = _lastExternalCommandPreview?.RawArgumentCount ?? 0,
                ReadyForRealFlashCandidate = _lastExternalCommandPreview?.ReadyForRealFlashCandidate ?? false,
                RealFlashMode = result.RealFlashMode,
                RealFlashGate = _lastRealFlashGate,
                ProtocolSessionPreflightOk = _lastRealFlashGate?.ProtocolSessionPreflightOk ?? false,
                WritePipelineDryRunOk = _lastRealFlashGate?.WritePipelineDryRunOk
                    ?? _lastWritePipelineDryRunResult?.Success
                    ?? false,
                LabTestPackagePath = _lastLabTestPackageResult?.PackagePath ?? string.Empty,
                LabTestPackageCreatedAt = _lastLabTestPackageResult?.CreatedAt,
                LabTestPackageHash = _lastLabTestPackageResult?.PackageSha256 ?? string.Empty,
                NoDataWritten = result.NoDataWritten,
                NoConfirmedPartitionWrite = result.NoConfirmedPartitionWrite,
                DriverSuggestion = result.DriverSuggestion,
                AutoRetry = result.AutoRetry,
                AbortReason = result.AbortReason != SamsungFlashAbortReason.None
                    ? result.AbortReason
                    : _lastWritePipelineDryRunResult?.AbortReason ?? SamsungFlashAbortReason.None,
                CancelRequestedAt = result.CancelRequestedAt ?? _lastCancelRequestedAt ?? _lastWritePipelineDryRunResult?.CancelRequestedAt,
                TimeoutStage = FirstVisible(result.TimeoutStage ?? _lastWritePipelineDryRunResult?.TimeoutStage ?? string.Empty),
                DeviceDisconnected = result.DeviceDisconnected || (_lastWritePipelineDryRunResult?.DeviceDisconnected ?? false),
                LastSuccessfulStage = FirstVisible(result.LastSuccessfulStage ?? _lastWritePipelineDryRunResult?.LastSuccessfulStage ?? string.Empty),
                LastEngineCode = FirstVisible(result.LastEngineCode ?? _lastWritePipelineDryRunResult?.LastEngineCode ?? string.Empty),
                LastEngineMessage = FirstVisible(result.LastEngineMessage ?? _lastWritePipelineDryRunResult?.LastEngineMessage ?? string.Empty),
                IsInternalLabBuild = _lastExternalEngineOptions?.IsInternalLabBuild ?? SamsungEngineWriteLock.IsInternalLabBuild,
                IsPublicBuild = _lastExternalEngineOptions?.IsPublicBuild ?? SamsungEngineWriteLock.IsPublicBuild,
                PackageType = _lastExternalEngineOptions?.PackageType ?? "Unknown",
                PackageIntegrityStatus = _lastExternalEngineOptions?.PackageIntegrityStatus ?? "Unknown",
                PublicSafetyCheckPassed = _lastExternalEngineOptions?.PublicSafetyCheckPassed ?? false,
                InternalEngineDetectedInPublicPackage = _lastExternalEngineOptions?.InternalEngineDetectedInPublicPackage ?? false,
                EngineBuildMode = _lastExternalEngineOptions?.BuildMode ?? "public",
                EngineCapabilitiesSnapshot = _lastExternalEngineOptions?.CapabilitiesJson ?? string.Empty,
                BuildMode = _lastExternalEngineOptions?.BuildMode ?? "public",
                EngineWriteEnabled = _lastExternalEngineOptions?.EngineWriteEnabled ?? SamsungEngineWriteLock.EngineWriteEnabled,
                RealWriteRequested = result.RealFlashMode == SamsungRealFlashMode.ExecuteFlash,
                RealWriteAllowed = _lastExternalEngineOptions?.RealWriteAllowed ?? SamsungEngineWriteLock.RealWriteAllowed,
                WriteMode = _lastExternalEngineOptions?.WriteMode ?? "disabled-public",
                WriteLockReason = _lastExternalEngineOptions?.WriteLockReason ?? "Public guvenli mod. Gercek write kapali.",
                WriteLock = new SamsungEngineWriteLock(),
                LabReadinessResult = _lastLabReadiness,
                EngineDetectResult = _lastEngineDetectResult,
                EngineHandshakeResult = _lastEngineHandshakeResult,
                WritePipelineDryRunResult = _lastWritePipelineDryRunResult,
                EngineSelfTestResult = _lastEngineSelfTestResult,
                SelfTestPassed = _lastEngineSelfTestResult?.Success ?? false,
                SelfTestFailedCount = CountSelfTestFailures(_lastEngineSelfTestResult),
                SelfTestOutput = _lastEngineSelfTestResult?.Stdout ?? string.Empty,
                GoNoGoStatus = BuildGoNoGoStatus(),
                TransferPlanCreated = _lastWritePipelineDryRunResult?.TransferPlan.TransferPlanCreated ?? false,
                TransferPlanTotalEstimatedBytes = _lastWritePipelineDryRunResult?.TransferPlan.TotalEstimatedTransferBytes ?? 0L,
                TransferPlanTotalEntryCount = _lastWritePipelineDryRunResult?.TransferPlan.TotalArchiveEntryCount ?? 0,
                IsWritableInCurrentBuild = _lastWritePipelineDryRunResult?.TransferPlan.IsWritableInCurrentBuild ?? false,
                EngineExecutablePath = _lastExternalEngineOptions?.ExecutablePath ?? string.Empty,
                SupportsCommandLineAutomation = _lastExternalEngineOptions?.SupportsCommandLineAutomation,
                IsGuiOnlyEngine = _lastExternalEngineOptions?.IsGuiOnlyEngine ?? false,
                ResolvedEngineSource = _lastExternalEngineOptions?.ResolvedEngineSource ?? string.Empty,
                EngineVersion = _lastExternalEngineOptions?.EngineVersion ?? string.Empty,
                CapabilitiesJson = _lastExternalEngineOptions?.CapabilitiesJson ?? string.Empty,
                EngineCapabilityMessage = _lastExternalEngineOptions?.CapabilityMessage ?? string.Empty,
                LastSmokeTestExitCode = _lastExternalEngineOptions?.LastSmokeTestExitCode,
                LastSmokeTestTimedOut = _lastExternalEngineOptions?.LastSmokeTestTimedOut ?? false,
                EngineValidateOk = _lastExternalEngineOptions?.EngineValidateOk ?? false,
                EngineValidateMessage = _lastExternalEngineOptions?.EngineValidateMessage ?? string.Empty,
                EngineValidateStdout = _lastExternalEngineOptions?.EngineValidateStdout ?? string.Empty,
                EngineValidateStderr = _lastExternalEngineOptions?.EngineValidateStderr ?? string.Empty,
                EngineValidateExitCode = _lastExternalEngineOptions?.EngineValidateExitCode,
                FlashDisabledInPreview = _lastExternalEngineOptions?.FlashDisabledInPreview ?? true,
                AutomaticFlashBlockedReason = BuildAutomaticFlashBlockedReason(),
                EngineProviderType = _lastExternalEngineOptions?.EngineProviderType ?? "Hybrid CLI",
                HybridCliEnginePath = _lastExternalEngineOptions?.ExecutablePath ?? string.Empty,
                HybridCliCapabilities = _lastExternalEngineOptions?.CapabilitiesJson ?? string.Empty,
                NativeTransportDecision = _lastExternalEngineOptions?.NativeTransportDecision ?? "NO-GO",
                SelectedWriteProvider = _lastExternalEngineOptions?.SelectedWriteProvider ?? "Hybrid CLI",
                LowLevelWriteProvider = _lastExternalEngineOptions?.LowLevelWriteProvider ?? "NotConfigured",
                HybridCliContractStatus = _lastExternalEngineOptions?.HybridCliContractStatus ?? "NotConfigured",
                HybridCliSmokeTestResult = _lastExternalEngineOptions?.HybridCliSmokeTestResult ?? string.Empty,
                HybridCliLastResultCode = _lastExternalEngineOptions?.HybridCliLastResultCode ?? string.Empty,
                HybridCliJsonLinesOk = _lastExternalEngineOptions?.HybridCliJsonLinesOk ?? false,
                HeimdallEnginePath = _lastHeimdallPlanResult?.HeimdallPath ?? string.Empty,
                HeimdallPitPath = _lastHeimdallPlanResult?.PitPath ?? string.Empty,
                HeimdallReady = _lastHeimdallPlanResult?.VersionOk == true
                    && _lastHeimdallPlanResult.DetectOk,
                HeimdallPitReadOk = _lastHeimdallPlanResult?.PrintPitOk ?? false,
                HeimdallFlashPlanCreated = _lastHeimdallPlanResult?.FlashPlanCreated ?? false,
                HeimdallMappingBlocked = _lastHeimdallPlanResult?.Mapping.IsBlocked ?? false,
                HeimdallStagingPath = _lastHeimdallPlanResult?.StagingResult?.StagingPath ?? string.Empty,
                HeimdallStagingOk = _lastHeimdallPlanResult?.StagingResult?.StagingOk ?? false,
                HeimdallDecompressOk = _lastHeimdallPlanResult?.StagingResult?.DecompressOk ?? false,
                HeimdallFinalSafetyGateOk = _lastHeimdallPlanResult?.StagingResult?.FinalSafetyGateOk ?? false,
                EngineType = engineType,
                StdoutRaw = result.StdoutRaw,
                StderrRaw = result.StderrRaw,
                ExitCode = result.ExitCode,
                ResultMessage = result.Message
            };

            // A cached recovery readiness result wins. Otherwise one is built from the last engine
            // code that was resolved in the initializer above. This runs after the initializer
            // because it needs log.LastEngineCode.
            log.RecoveryReadinessResult = _lastRecoveryReadiness ?? _recoveryReadinessService.Build(FirstVisible(log.LastEngineCode));
            // The readiness fields are copied flat onto the log so they can be read without
            // opening the nested result. This assumes Build returns a non-null result.
            log.RecoveryErrorCode = log.RecoveryReadinessResult.ErrorCode;
            log.RecoverySeverity = log.RecoveryReadinessResult.Severity;
            log.RecoveryActionText = log.RecoveryReadinessResult.UserMessage;
            log.CanRetry = log.RecoveryReadinessResult.CanRetry;
            log.SuggestedTechnicianAction = log.RecoveryReadinessResult.TechnicianAction;

            // Without a cached plan, SelectedFiles stays empty.
            if (_lastPlan != null)
            {
                // Ordering by slot gives a stable line order regardless of the dictionary's
                // enumeration order.
                foreach (var file in _lastPlan.Package.Files.Values.OrderBy(x => x.Slot))
                {
                    // FirstOrDefault takes the first analysis for the slot. A slot with no
                    // analysis falls through to the "not checked" note.
                    var analysis = _lastPlan.ArchiveAnalyses.FirstOrDefault(x => x.Slot == file.Slot);
                    // The MD5 details are written only when the check actually ran. A checked file
                    // gives something like " MD5=FAIL Expected=<expected> Actual=<actual>". An
                    // unchecked file gives " MD5=not checked".
                    var hashNote = analysis?.Md5?.WasChecked == true
                        ? $" MD5={(analysis.Md5.IsValid ? "OK" : "FAIL")} Expected={analysis.Md5.ExpectedHash} Actual={analysis.Md5.ActualHash}"
                        : " MD5=not checked";
                    // Each entry reads "slot: path Size=bytes" followed by the MD5 note, all on
                    // one line.
                    log.SelectedFiles.Add($"{file.Slot}: {file.FilePath} Size={file.SizeBytes}{hashNote}");
                }
            }

            // Commands are copied in their planned order.
            foreach (var command in _lastCommands)
            {
                log.CommandPlan.Add(command);
            }

            // Requirements and blocked reasons are copied only when a gate evaluation exists. The
            // ProtocolSessionPreflightOk flag above already defaults to false otherwise.
            if (_lastRealFlashGate != null)
            {
                foreach (var requirement in _lastRealFlashGate.RequirementSummary)
                {
                    log.GateRequirementSummary.Add(requirement);
                }
                // Blocked reasons are kept separately from the requirement summary, so the log
                // shows both what was required and what stopped the write.
                foreach (var reason in _lastRealFlashGate.BlockedReasons)
                {
                    log.GateBlockedReasons.Add(reason);
                }
            }

            // The transfer plan is taken once here. Its items and stage list are copied only when
            // a dry run produced one.
            var transferPlan = _lastWritePipelineDryRunResult?.TransferPlan;
            if (transferPlan != null)
            {
                foreach (var item in transferPlan.Items)
                {
                    log.TransferPlanItems.Add(item);
                }
                // The stage list is copied in its original order.
                foreach (var stage in transferPlan.StageList)
                {
                    log.TransferPlanStageList.Add(stage);
                }
            }

            // Partition mappings and flash-plan arguments are copied whenever a Heimdall plan
            // result exists. Staged files and final command arguments additionally require a
            // staging result.
            if (_lastHeimdallPlanResult != null)
            {
                foreach (var item in _lastHeimdallPlanResult.Mapping.Items)
                {
                    log.HeimdallPartitionMappings.Add(item);
                }
                foreach (var argument in _lastHeimdallPlanResult.FlashPlanArguments)
                {
                    log.HeimdallFlashPlanArguments.Add(argument);
                }
                // A plan can exist without staging. In that case the staged files and final
                // command arguments stay empty, and the staging flags above default to false.
                if (_lastHeimdallPlanResult.StagingResult != null)
                {
                    foreach (var file in _lastHeimdallPlanResult.StagingResult.Files)
                    {
                        log.HeimdallStagedFiles.Add(file);
                    }
                    // These are the final command arguments produced by staging. They are kept
                    // apart from the earlier flash-plan arguments so both can be compared.
                    foreach (var argument in _lastHeimdallPlanResult.StagingResult.FinalHeimdallCommandArguments)
                    {
                        log.FinalHeimdallCommandArguments.Add(argument);
                    }
                }
            }

            // Slot mappings, template test results and escaped arguments all come from the same
            // external command preview. With no preview all three stay empty.
            if (_lastExternalCommandPreview != null)
            {
                foreach (var mapping in _lastExternalCommandPreview.SlotMappings)
                {
                    log.ExternalSlotMappings.Add(mapping);
                }
                foreach (var testResult in _lastExternalCommandPreview.TemplateTestResults)
                {
                    log.ExternalTemplateTestResults.Add(testResult);
                }
                foreach (var argument in _lastExternalCommandPreview.EscapedArguments)
                {
                    log.EscapedExternalArguments.Add(argument);
                }
            }

            // Checklist items are copied from the cached lab readiness result when one exists.
            if (_lastLabReadiness != null)
            {
                foreach (var item in _lastLabReadiness.FinalTestChecklist)
                {
                    log.FinalTestChecklist.Add(item);
                }
            }

            // CancellationToken.None means a cancel requested for the flash does not stop the log
            // from being written. The returned path is stored on the result so the caller can see
            // where the log went.
            result.LogFilePath = await _operationLogService.SaveAsync(log, CancellationToken.None);
            // This runs after the await, so it relies on resuming on the window's UI thread to
            // update the text block.
            txtOperationLogPath.Text = $"Son log: {result.LogFilePath}";
            AppendLog($"Operation log yazildi: {result.LogFilePath}");
        }
        catch (Exception ex)
        {
            // Any exception from building or saving the log is only reported to the window log and
            // is not rethrown. The flash outcome is therefore not turned into a failure, and
            // result.LogFilePath keeps its previous value.
            AppendLog($"Operation log yazilamadi: {ex.Message}");
        }
    }
}
