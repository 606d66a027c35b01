/*
 * Builds a diagnostic snapshot of the Samsung flash window's state for a lab test package. It
 * gathers the most recent cached results: engine options, Heimdall plan and staging,
 * write-pipeline dry run, handshake, self-test, execution outcome and real-flash gate. It also
 * reads the two confirmation text boxes and, when a flash plan is given, adds a SHA-256 hash for
 * each selected firmware file. Every cached result may be null, so each field has its own
 * fallback. The snapshot can be built whether or not the detection, dry run, gate or flash steps
 * have run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Views.Samsung
{
    public partial class SamsungFirmwareFlashWindow : Window
    {
        /// <summary>
        /// Returns a new package filled from the window's cached fields and the optional plan. The
        /// cancellation token is passed only to the per-file hash calls, so it has no effect when
        /// the plan is null. No try/catch is present, so any exception from a hash call ends the
        /// method without returning a package.
        /// </summary>
        private async Task<SamsungLabTestPackage> BuildLabTestPackageSnapshotAsync(string operationId, SamsungFlashPlan? plan, CancellationToken cancellationToken)
        {
            // When no engine options are cached, the defaults describe a write-disabled public
            // build: BuildMode "public", WriteMode "disabled-public", NativeTransportDecision
            // "NO-GO", and RealWriteAllowed read from SamsungEngineWriteLock. Vid, Pid and
            // DevicePath take the dry run first, then the handshake, then the selected device. For
            // example, with no dry run but a handshake Vid, the handshake value is used. The two
            // preflight flags fall back to dry-run success. With no plan, RiskLevel is High. The
            // flash confirmation counts only when the trimmed text exactly equals the expected
            // phrase, case-sensitively. With no execution result, NoDataWritten and
            // NoConfirmedPartitionWrite are true.
            var package = new SamsungLabTestPackage
            {
                OperationId = operationId,
                CreatedAt = DateTime.Now,
                EngineVersion = _lastExternalEngineOptions?.EngineVersion ?? string.Empty,
                EngineCapabilities = _lastExternalEngineOptions?.CapabilitiesJson ?? string.Empty,
                EngineWriteEnabled = SamsungEngineWriteLock.EngineWriteEnabled,
                IsInternalLabBuild = _lastExternalEngineOptions?.IsInternalLabBuild ?? SamsungEngineWriteLock.IsInternalLabBuild,
                IsPublicBuild = _lastExternalEngineOptions?.IsPublicBuild ?? SamsungEngineWriteLock.IsPublicBuild,
                PackageType = _lastExternalEngineOptions?.PackageType ?? "Unknown",
                PackageIntegrityStatus = _lastExternalEngineOptions?.PackageIntegrityStatus ?? "Unknown",
                PublicSafetyCheckPassed = _lastExternalEngineOptions?.PublicSafetyCheckPassed ?? false,
                InternalEngineDetectedInPublicPackage = _lastExternalEngineOptions?.InternalEngineDetectedInPublicPackage ?? false,
                EngineBuildMode = _lastExternalEngineOptions?.BuildMode ?? "public",
                EngineCapabilitiesSnapshot = _lastExternalEngineOptions?.CapabilitiesJson ?? string.Empty,
                BuildMode = _lastExternalEngineOptions?.BuildMode ?? "public",
                RealWriteRequested = _lastExecutionResult?.RealFlashMode == SamsungRealFlashMode.ExecuteFlash,
                RealWriteAllowed = _lastExternalEngineOptions?.RealWriteAllowed ?? SamsungEngineWriteLock.RealWriteAllowed,
                WriteMode = _lastExternalEngineOptions?.WriteMode ?? "disabled-public",
                WriteLockReason = _lastExternalEngineOptions?.WriteLockReason ?? "Public guvenli mod. Gercek write kapali.",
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
                HeimdallReady = _lastHeimdallPlanResult?.VersionOk == true && _lastHeimdallPlanResult?.DetectOk == true,
                HeimdallPitPath = _lastHeimdallPlanResult?.PitPath ?? string.Empty,
                HeimdallPitReadOk = _lastHeimdallPlanResult?.PrintPitOk ?? false,
                HeimdallFlashPlanCreated = _lastHeimdallPlanResult?.FlashPlanCreated ?? false,
                HeimdallMappingBlocked = _lastHeimdallPlanResult?.Mapping.IsBlocked ?? false,
                HeimdallStagingPath = _lastHeimdallPlanResult?.StagingResult?.StagingPath ?? string.Empty,
                HeimdallStagingOk = _lastHeimdallPlanResult?.StagingResult?.StagingOk ?? false,
                HeimdallDecompressOk = _lastHeimdallPlanResult?.StagingResult?.DecompressOk ?? false,
                HeimdallFinalSafetyGateOk = _lastHeimdallPlanResult?.StagingResult?.FinalSafetyGateOk ?? false,
                DeviceSnapshot = _selectedDetectedDevice,
                Vid = FirstVisible(
                    _lastWritePipelineDryRunResult?.Vid ?? _lastEngineHandshakeResult?.Vid ?? _selectedDetectedDevice?.VendorId ?? string.Empty),
                Pid = FirstVisible(
                    _lastWritePipelineDryRunResult?.Pid ?? _lastEngineHandshakeResult?.Pid ?? _selectedDetectedDevice?.ProductId ?? string.Empty),
                DevicePath = FirstVisible(
                    _lastWritePipelineDryRunResult?.DevicePath ?? _lastEngineHandshakeResult?.DevicePath ?? _selectedDetectedDevice?.PnpDeviceId ?? string.Empty),
                DetectResult = _lastEngineDetectResult,
                HandshakeResult = _lastEngineHandshakeResult,
                EngineValidateOk = _lastExternalEngineOptions?.EngineValidateOk ?? false,
                EngineValidateMessage = _lastExternalEngineOptions?.EngineValidateMessage ?? "Missing/NotRun",
                EngineValidateStdout = _lastExternalEngineOptions?.EngineValidateStdout ?? string.Empty,
                CrossCheckResult = _lastExternalCommandPreview?.CrossCheckResult,
                ProtocolSessionPreflightOk = _lastRealFlashGate?.ProtocolSessionPreflightOk
                    ?? _lastWritePipelineDryRunResult?.Success
                    ?? false,
                WritePipelineDryRunOk = _lastRealFlashGate?.WritePipelineDryRunOk
                    ?? _lastWritePipelineDryRunResult?.Success
                    ?? false,
                RiskLevel = plan?.RiskLevel ?? SamsungFlashRiskLevel.High,
                Checklist = _lastSnapshot?.Checklist,
                ModelConfirmationProvided = !string.IsNullOrWhiteSpace(txtRealFlashModelCode.Text),
                FlashConfirmationProvided = string.Equals(
                    txtRealFlashConfirmation.Text?.Trim(),
                    "FLASH ONAY",
                    StringComparison.Ordinal),
                WritePipelineDryRunResult = _lastWritePipelineDryRunResult,
                EngineSelfTestResult = _lastEngineSelfTestResult,
                SelfTestPassed = _lastEngineSelfTestResult?.Success ?? false,
                SelfTestFailedCount = CountSelfTestFailures(_lastEngineSelfTestResult),
                SelfTestOutput = _lastEngineSelfTestResult?.Stdout ?? string.Empty,
                GoNoGoStatus = BuildGoNoGoStatus(),
                TransferPlanCreated = _lastWritePipelineDryRunResult?.TransferPlan.TransferPlanCreated ?? false,
                TransferPlanTotalEstimatedBytes = _lastWritePipelineDryRunResult?.TransferPlan.TotalEstimatedTransferBytes ?? 0,
                TransferPlanTotalEntryCount = _lastWritePipelineDryRunResult?.TransferPlan.TotalArchiveEntryCount ?? 0,
                AbortReason = _lastExecutionResult?.AbortReason ?? _lastWritePipelineDryRunResult?.AbortReason ?? SamsungFlashAbortReason.None,
                CancelRequestedAt = _lastExecutionResult?.CancelRequestedAt ?? _lastWritePipelineDryRunResult?.CancelRequestedAt,
                ErrorCode = FirstVisible(
                    _lastExecutionResult?.LastEngineCode ?? _lastWritePipelineDryRunResult?.LastEngineCode ?? string.Empty),
                TimeoutStage = FirstVisible(_lastExecutionResult?.TimeoutStage ?? _lastWritePipelineDryRunResult?.TimeoutStage ?? string.Empty),
                DeviceDisconnected = _lastExecutionResult?.DeviceDisconnected ?? _lastWritePipelineDryRunResult?.DeviceDisconnected ?? false,
                LastSuccessfulStage = FirstVisible(_lastExecutionResult?.LastSuccessfulStage ?? _lastWritePipelineDryRunResult?.LastSuccessfulStage ?? string.Empty),
                LastEngineMessage = FirstVisible(_lastExecutionResult?.LastEngineMessage ?? _lastWritePipelineDryRunResult?.LastEngineMessage ?? string.Empty),
                NoDataWritten = _lastExecutionResult?.NoDataWritten ?? true,
                NoConfirmedPartitionWrite = _lastExecutionResult?.NoConfirmedPartitionWrite ?? true,
                DriverSuggestion = _lastExecutionResult?.DriverSuggestion ?? string.Empty,
                AutoRetry = _lastExecutionResult?.AutoRetry ?? false
            };

            // The dry run's transfer items and stages are appended to the package's own
            // collections. When no dry run exists, those collections are left as the package
            // initialised them.
            var transferPlan = _lastWritePipelineDryRunResult?.TransferPlan;
            if (transferPlan is not null)
            {
                // Items are added in the transfer plan's enumeration order.
                foreach (var item in transferPlan.Items)
                    package.TransferPlanItems.Add(item);
                foreach (var stage in transferPlan.StageList)
                    package.TransferPlanStageList.Add(stage);
            }

            // Heimdall partition mappings and flash-plan arguments are copied only when a Heimdall
            // plan result is cached. The argument order is kept as it appears in the plan.
            if (_lastHeimdallPlanResult is not null)
            {
                foreach (var mappingItem in _lastHeimdallPlanResult.Mapping.Items)
                    package.HeimdallPartitionMappings.Add(mappingItem);
                foreach (var arg in _lastHeimdallPlanResult.FlashPlanArguments)
                    package.HeimdallFlashPlanArguments.Add(arg);
                // Staged files and the final command arguments exist only after staging. A plan
                // result without staging leaves both package lists untouched.
                if (_lastHeimdallPlanResult.StagingResult is not null)
                {
                    foreach (var file in _lastHeimdallPlanResult.StagingResult.Files)
                        package.HeimdallStagedFiles.Add(file);
                    foreach (var arg in _lastHeimdallPlanResult.StagingResult.FinalHeimdallCommandArguments)
                        package.FinalHeimdallCommandArguments.Add(arg);
                }
            }

            // A cached readiness summary is preferred. Otherwise one is built from
            // package.ErrorCode, which is why this step must follow the initializer. When the
            // cached summary is used, RecoveryErrorCode comes from it and can differ from
            // package.ErrorCode.
            var recovery = _lastRecoveryReadiness ?? _recoveryReadinessService.Build(package.ErrorCode);
            package.RecoveryReadinessSummary = recovery;
            package.RecoveryErrorCode = recovery.ErrorCode;
            package.SuggestedTechnicianAction = recovery.TechnicianAction;

            // When the gate has run, its requirement summary and blocked reasons are copied as
            // they are. When it has not, one placeholder line is added to each list, so the
            // package never reports an empty gate section.
            if (_lastRealFlashGate is not null)
            {
                foreach (var requirement in _lastRealFlashGate.RequirementSummary)
                    package.GateRequirementSummary.Add(requirement);
                foreach (var reason in _lastRealFlashGate.BlockedReasons)
                    package.GateBlockedReasons.Add(reason);
            }
            else
            {
                package.GateRequirementSummary.Add("[Missing/NotRun] Real flash gate henuz calistirilmadi.");
                package.GateBlockedReasons.Add("EngineWriteEnabled=false; gercek flash/write kapali.");
            }

            // File details are added only when a plan is supplied. Without one, SelectedFiles
            // stays as the package initialised it.
            if (plan is not null)
            {
                // Sorting by Slot gives a stable order regardless of how the dictionary enumerates
                // its values. Each file is hashed and awaited in turn, so large packages are read
                // one file after another rather than in parallel.
                foreach (var file in plan.Package.Files.Values.OrderBy(x => x.Slot))
                {
                    // Analyses are matched by a case-insensitive file path, and FirstOrDefault
                    // takes the first match if paths repeat. A file with no matching analysis gets
                    // ArchiveReadable false and an archive message built from an empty string.
                    var archive = plan.ArchiveAnalyses.FirstOrDefault(x => string.Equals(x.FilePath, file.FilePath, StringComparison.OrdinalIgnoreCase));
                    package.SelectedFiles.Add(new SamsungLabTestPackageFile
                    {
                        Slot = file.Slot,
                        FilePath = file.FilePath,
                        FileName = file.FileName,
                        SizeBytes = file.SizeBytes,
                        Sha256 = await ComputeSha256Async(file.FilePath, cancellationToken),
                        IsHomeCsc = file.IsHomeCsc,
                        ArchiveReadable = archive?.IsReadable ?? false,
                        Md5Status = BuildMd5Status(archive),
                        ArchiveMessage = FirstVisible(
                            archive?.Error ?? archive?.Warning ?? string.Empty)
                    });
                }
            }

            // The returned package is newly created on each call, and its collections are filled
            // only by the steps above.
            return package;
        }
    }
}
