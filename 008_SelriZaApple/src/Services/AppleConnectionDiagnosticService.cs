/*
 * Runs a staged connection check for an Apple device attached to a Windows machine and fills one
 * diagnostic result with per-stage statuses, raw command output and suggested fixes. The stages
 * run in a fixed order: tool presence, a `--help` probe of each CLI tool, an sc.exe service query,
 * Windows USB detection, then a basic-info read through the libimobiledevice provider with the
 * pymobiledevice3 provider as fallback. The first stage that fails returns early through
 * FinalizeFailure, which records a stage code, a message and a fix hint. Both the failure path and
 * the success path end in Finalize, which fills blank statuses with defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services
{
    /// <summary>
    /// Keeps one tool runner and one instance of each read provider for the object's lifetime. Each
    /// DiagnoseAsync call builds its own result object, so result state is not shared between
    /// calls.
    /// </summary>
    public class AppleConnectionDiagnosticService
    {
        private readonly AppleCliToolRunner _toolRunner = new();
        private readonly LibimobileDeviceReadProvider _libimobiledeviceProvider = new();
        private readonly PyMobileDevice3ReadProvider _pyMobileDevice3Provider = new();

        /// <summary>
        /// Service names tried in this order by DiagnoseAppleMobileDeviceServiceAsync. A name that
        /// sc.exe reports as nonexistent is skipped, and the first name with a usable answer
        /// decides the service status.
        /// </summary>
        private static readonly string[] ServiceCandidates =
        {
            "Apple Mobile Device Service",
            "AppleMobileDeviceService",
            "MobileDeviceService"
        };

        /// <summary>
        /// Returns a result in every case: a blocked stage leads to a "Kisitli" result with
        /// FailureStage set, while a successful provider read leads to Status "Ready". Raw output
        /// from every command that ran is appended to RawCommandResults in stage order.
        /// </summary>
        public async Task<AppleConnectionDiagnosticResult> DiagnoseAsync(CancellationToken cancellationToken)
        {
            // Stages start as "Kontrol ediliyor" or "Bekleniyor". On an early return, stages that
            // were never reached keep these texts, because Finalize replaces only blank values.
            var result = new AppleConnectionDiagnosticResult
            {
                ToolsDirectory = _toolRunner.GetToolsRoot(),
                RequiredToolsStatus = "Kontrol ediliyor",
                DependencyStatus = "Kontrol ediliyor",
                AppleMobileDeviceServiceStatus = "Kontrol ediliyor",
                UsbMuxStatus = "Kontrol ediliyor",
                LibimobileDeviceStatus = "Bekleniyor",
                PyMobileDevice3Status = "Bekleniyor",
                PairStatus = "Bekleniyor",
                TrustStatus = "Bekleniyor",
                LockdownStatus = "Bekleniyor",
                IdeviceInfoStatus = "Bekleniyor",
                DiagnosticsStatus = "Bekleniyor",
                SyslogStatus = "Bekleniyor",
                CrashReportStatus = "Bekleniyor",
                FailureStage = "Unknown"
            };

            var tools = _toolRunner.GetToolAvailability();
            result.RequiredToolsStatus = tools.IsReady ? "Hazir" : "Eksik";
            // Overwrites the directory set in the initializer with the one the availability check
            // reports.
            result.ToolsDirectory = tools.ToolsDirectory;

            // Missing tools stop the run before any external process is started.
            if (!tools.IsReady)
            {
                return FinalizeFailure(result, "MissingTools", tools.Message, "Tools/Apple klasorunde libimobiledevice araclari eksik.");
            }

            var dependencyChecks = await RunDependencyChecksAsync(cancellationToken);
            result.RawCommandResults.AddRange(dependencyChecks.Select(item => item.ToRawCommand()));
            // A timeout or an exception in any probe marks dependencies "Eksik", but only a
            // DLL-type failure (see IsDependencyFailure) stops the run here.
            result.DependencyStatus = dependencyChecks.All(IsRunnableCommand) ? "Hazir" : "Eksik";

            if (dependencyChecks.Any(IsDependencyFailure))
            {
                // Only the first failing probe, in tool-list order, supplies the message. It uses
                // that probe's Error, then its stderr, then a fixed fallback text.
                var failed = dependencyChecks.First(IsDependencyFailure);
                return FinalizeFailure(result, "ToolDependencyMissing", FirstNonEmpty(failed.Error, failed.RawStdErr, "Apple arac bagimliligi eksik."),
                    "Apple arac bagimliligi eksik. Tools/Apple icindeki DLL seti tamamlanmali.");
            }

            var serviceDiagnostics = await DiagnoseAppleMobileDeviceServiceAsync(cancellationToken);
            result.RawCommandResults.AddRange(serviceDiagnostics.Commands);
            result.AppleMobileDeviceServiceStatus = serviceDiagnostics.Status;

            // Only a missing or stopped service is fatal. A "Belirsiz" (undetermined) service
            // status lets the run continue to USB detection.
            if (string.Equals(serviceDiagnostics.FailureCode, "AppleMobileDeviceServiceMissing", StringComparison.OrdinalIgnoreCase))
            {
                return FinalizeFailure(result, serviceDiagnostics.FailureCode, "Apple Mobile Device Support / iTunes surucusu kurulu degil veya servis bulunamadi.",
                    "Apple Mobile Device Support veya iTunes surucusu kurulu degil.");
            }

            if (string.Equals(serviceDiagnostics.FailureCode, "AppleMobileDeviceServiceStopped", StringComparison.OrdinalIgnoreCase))
            {
                return FinalizeFailure(result, serviceDiagnostics.FailureCode, "Apple Mobile Device Service calismiyor.",
                    "Apple Mobile Device Service calismiyor.");
            }

            // The out value named udid actually receives the detection message text, not a device
            // identifier. On failure it already holds the not-detected message.
            result.DeviceDetectedByWindows = TryDetectWindowsAppleDevice(out var udid, out var rawOutput);
            // The USB check is recorded as a synthetic raw command. Its Started time is taken
            // after detection has finished.
            result.RawCommandResults.Add(new AppleRawCommandResult
            {
                ToolName = "WindowsUSB",
                Command = "Windows USB detection",
                StdOut = rawOutput,
                Status = result.DeviceDetectedByWindows ? "Okundu" : "Cihaz yok",
                Started = DateTime.Now
            });

            if (!result.DeviceDetectedByWindows)
            {
                return FinalizeFailure(result, "DeviceNotDetectedByWindows", FirstNonEmpty(udid, "Windows USB tarafinda Apple cihaz algilanmadi."),
                    "Kablo/USB port kontrol edin. Cihaz kilidi acik olmali.");
            }

            var libRead = await _libimobiledeviceProvider.TryReadBasicInfoAsync(cancellationToken);
            result.ProviderResults.Add(libRead);
            result.RawCommandResults.AddRange(libRead.RawCommands);
            result.LibimobileDeviceStatus = libRead.Success ? "Basarili" : FirstNonEmpty(libRead.FailureStage, "Basarisiz");
            result.DeviceDetectedByIdeviceId = libRead.DeviceFound;
            result.DeviceUdid = libRead.Udid;
            // ConnectionMode and UsbMuxStatus follow whether libimobiledevice saw the device at
            // all, even when its info read later failed.
            result.ConnectionMode = libRead.DeviceFound ? "Normal" : "Unknown";
            result.UsbMuxStatus = libRead.DeviceFound ? "Hazir" : "Cihaz gorunmuyor";

            // Holds the provider result that succeeded. It stays null only when libimobiledevice
            // failed, and in that case the fallback is tried.
            var readSucceeded = libRead.Success ? libRead : null;
            if (readSucceeded is null)
            {
                var pyRead = await _pyMobileDevice3Provider.TryReadBasicInfoAsync(cancellationToken);
                result.ProviderResults.Add(pyRead);
                result.RawCommandResults.AddRange(pyRead.RawCommands);
                // The fallback status is "Basarili" on success, "Yok" when the provider reports
                // itself missing, and otherwise its failure stage, or "Basarisiz" if that stage is
                // blank.
                result.PyMobileDevice3Status = pyRead.Success ? "Basarili" : string.Equals(pyRead.FailureStage, "PyMobileDevice3Missing", StringComparison.OrdinalIgnoreCase) ? "Yok" : FirstNonEmpty(pyRead.FailureStage, "Basarisiz");

                readSucceeded = pyRead.Success ? pyRead : null;
                if (readSucceeded is null)
                {
                    // Both providers failed, so the pair, trust and lockdown statuses are derived
                    // from their two failure stages.
                    return FinalizeProviderFailure(result, libRead, pyRead);
                }
            }
            else
            {
                result.PyMobileDevice3Status = "Beklenmedi";
            }

            // readSucceeded is non-null here, because both null paths above have already returned.
            result.ActiveProvider = readSucceeded!.ProviderName;
            result.Status = "Ready";
            result.FailureStage = "Ready";
            result.DeviceUdid = readSucceeded.Udid;
            // Any provider name other than "libimobiledevice" is reported as fallback mode, both
            // here and in DiagnosticsStatus.
            result.UsbMuxStatus = readSucceeded.ProviderName == "libimobiledevice" ? "Hazir" : "Fallback aktif";
            result.PairStatus = "Hazir";
            result.TrustStatus = "Trusted";
            result.LockdownStatus = "Hazir";
            result.IdeviceInfoStatus = "Okundu";
            result.OverallMessage = $"{readSucceeded.ProviderName} ile temel cihaz bilgisi okundu.";
            result.DiagnosticsStatus = readSucceeded.ProviderName == "libimobiledevice" ? "Hazir" : "Fallback gerekli";

            // Syslog and crash-report readiness is based only on whether the tool file is present.
            // The probe results from the dependency stage are not used here.
            result.SyslogStatus = _toolRunner.HasTool("idevicesyslog") ? "Hazir" : "Arac yok";
            result.CrashReportStatus = _toolRunner.HasTool("idevicecrashreport") ? "Hazir" : "Arac yok";
            return Finalize(result);
        }

        /// <summary>
        /// Starts all six `--help` probes at once with a 1200 ms timeout each, so this stage takes
        /// about as long as the slowest probe. Task.WhenAll returns results in array order, so the
        /// list order matches the tool order shown here.
        /// </summary>
        private async Task<List<AppleCliToolRunner.CliCommandResult>> RunDependencyChecksAsync(CancellationToken cancellationToken)
            => (await Task.WhenAll(new[]
            {
                _toolRunner.RunReadOnlyCommandAsync("idevice_id", "--help", cancellationToken, timeoutMilliseconds: 1200),
                _toolRunner.RunReadOnlyCommandAsync("ideviceinfo", "--help", cancellationToken, timeoutMilliseconds: 1200),
                _toolRunner.RunReadOnlyCommandAsync("idevicediagnostics", "--help", cancellationToken, timeoutMilliseconds: 1200),
                _toolRunner.RunReadOnlyCommandAsync("idevicepair", "--help", cancellationToken, timeoutMilliseconds: 1200),
                _toolRunner.RunReadOnlyCommandAsync("idevicesyslog", "--help", cancellationToken, timeoutMilliseconds: 1200),
                _toolRunner.RunReadOnlyCommandAsync("idevicecrashreport", "--help", cancellationToken, timeoutMilliseconds: 1200)
            })).ToList();

        /// <summary>
        /// For each candidate, the method skips it if it is reported as nonexistent, returns
        /// "Calisiyor" for RUNNING, returns a stopped failure for STOPPED, and returns "Belirsiz"
        /// for any other non-empty output. Empty output moves on to the next name. For example, if
        /// the first name gives FAILED 1060 and the second shows RUNNING, the result is
        /// "AppleMobileDeviceService: Calisiyor" with an empty failure code.
        /// </summary>
        private async Task<(string Status, string FailureCode, List<AppleRawCommandResult> Commands)> DiagnoseAppleMobileDeviceServiceAsync(CancellationToken cancellationToken)
        {
            var commands = new List<AppleRawCommandResult>();
            foreach (var serviceName in ServiceCandidates)
            {
                var serviceRun = await _toolRunner.RunSystemReadOnlyCommandAsync("sc.exe", $"query \"{serviceName}\"", cancellationToken, timeoutMilliseconds: 1500);
                commands.Add(serviceRun.ToRawCommand());
                // Stdout and stderr are searched together, so a marker is found whichever stream
                // sc.exe writes it to.
                var combined = $"{serviceRun.Output} {serviceRun.RawStdErr}";

                if (combined.Contains("FAILED 1060", StringComparison.OrdinalIgnoreCase) ||
                    combined.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (combined.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
                {
                    return ($"{serviceName}: Calisiyor", string.Empty, commands);
                }

                if (combined.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
                {
                    return ($"{serviceName}: Durdu", "AppleMobileDeviceServiceStopped", commands);
                }

                if (!string.IsNullOrWhiteSpace(serviceRun.Output))
                {
                    return ($"{serviceName}: Belirsiz", string.Empty, commands);
                }
            }

            // Reached only when every candidate was nonexistent or produced no stdout. All
            // collected commands are still returned for the raw log.
            return ("Servis bulunamadi", "AppleMobileDeviceServiceMissing", commands);
        }

        /// <summary>
        /// Wraps the runner's physical-device check. It passes the runner's message through on
        /// success and sets a fixed not-detected message on failure, while rawOutput always comes
        /// from the runner.
        /// </summary>
        private bool TryDetectWindowsAppleDevice(out string message, out string rawOutput)
        {
            message = string.Empty;
            rawOutput = string.Empty;
            if (_toolRunner.TryDetectPhysicalAppleDevice(out var detectedMessage, out rawOutput))
            {
                message = detectedMessage;
                return true;
            }

            message = "Windows USB tarafinda Apple cihaz algilanmadi.";
            return false;
        }

        /// <summary>
        /// The checks run in priority order: a missing fallback provider when libimobiledevice saw
        /// no device, then a trust request from either provider, then no device for
        /// libimobiledevice, and finally a generic read failure.
        /// </summary>
        private AppleConnectionDiagnosticResult FinalizeProviderFailure(AppleConnectionDiagnosticResult result, AppleProviderReadResult libRead, AppleProviderReadResult pyRead)
        {
            result.PairStatus = BuildPairStatus(libRead, pyRead);
            result.TrustStatus = BuildTrustStatus(libRead, pyRead);
            result.LockdownStatus = BuildLockdownStatus(libRead, pyRead);
            result.IdeviceInfoStatus = "Okunamadi";

            // Reported only when libimobiledevice did not see the device. If libimobiledevice did
            // see it, a missing fallback falls through to the later checks.
            if (!libRead.DeviceFound && string.Equals(pyRead.FailureStage, "PyMobileDevice3Missing", StringComparison.OrdinalIgnoreCase))
            {
                result.PyMobileDevice3Status = "Yok";
                return FinalizeFailure(result, "PyMobileDevice3Missing", "Windows cihazi goruyor ancak libimobiledevice okuyamadi. Fallback provider pymobiledevice3 kurulu degil. Tools/Apple icine pymobiledevice3 portable paket eklenmelidir.",
                    "Tools/Apple icine pymobiledevice3 portable paket eklenmelidir.");
            }

            if (string.Equals(libRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pyRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase))
            {
                return FinalizeFailure(result, "TrustRequired", "iPhone ekraninda Bu Bilgisayara Guven izni verilmelidir.",
                    "iPhone ekraninda Bu Bilgisayara Guven izni verilmelidir.");
            }

            if (!libRead.DeviceFound)
            {
                result.LibimobileDeviceStatus = "LibimobileDeviceNoDevice";
                return FinalizeFailure(result, "LibimobileDeviceNoDevice", "libimobiledevice cihazı gormedi.",
                    "Kablo/USB port kontrol edin. Cihaz kilidi acik olmali.");
            }

            // Uses PyMobileDevice3NoDevice as the stage code when the fallback saw no device, and
            // LockdownReadFailed for every other remaining case.
            return FinalizeFailure(result, string.Equals(pyRead.FailureStage, "PyMobileDevice3NoDevice", StringComparison.OrdinalIgnoreCase) ? "PyMobileDevice3NoDevice" : "LockdownReadFailed",
                "Her iki Apple okuma saglayicisi cihazdan veri alamadi. Trust, kablo, Apple driver ve acik Apple araclari kontrol edilmelidir.",
                "Trust, kablo, Apple driver ve acik Apple araclari kontrol edilmelidir.");
        }

        /// <summary>
        /// Returns "Trust gerekli" when either provider stopped at TrustRequired, and otherwise the
        /// generic "Sorun var".
        /// </summary>
        private static string BuildPairStatus(AppleProviderReadResult libRead, AppleProviderReadResult pyRead)
        {
            if (string.Equals(libRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pyRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase))
            {
                return "Trust gerekli";
            }

            return "Sorun var";
        }

        /// <summary>
        /// Uses the same trust test as BuildPairStatus, but its non-trust answer is "Belirsiz"
        /// rather than "Sorun var".
        /// </summary>
        private static string BuildTrustStatus(AppleProviderReadResult libRead, AppleProviderReadResult pyRead)
        {
            if (string.Equals(libRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pyRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase))
            {
                return "Trust gerekli";
            }

            return "Belirsiz";
        }

        /// <summary>
        /// A lockdown failure in either provider takes priority over a trust request. For example,
        /// lib=LockdownReadFailed with py=TrustRequired gives "Lockdown okuma basarisiz".
        /// </summary>
        private static string BuildLockdownStatus(AppleProviderReadResult libRead, AppleProviderReadResult pyRead)
        {
            if (string.Equals(libRead.FailureStage, "LockdownReadFailed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pyRead.FailureStage, "LockdownReadFailed", StringComparison.OrdinalIgnoreCase))
            {
                return "Lockdown okuma basarisiz";
            }

            if (string.Equals(libRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(pyRead.FailureStage, "TrustRequired", StringComparison.OrdinalIgnoreCase))
            {
                return "Trust gerekli";
            }

            return "Belirsiz";
        }

        /// <summary>
        /// Treats a probe as runnable only if it did not time out, shows no dependency failure and
        /// raised no exception. A non-zero exit code alone does not make it unrunnable.
        /// </summary>
        private static bool IsRunnableCommand(AppleCliToolRunner.CliCommandResult run)
        {
            if (run.TimedOut)
            {
                return false;
            }

            if (IsDependencyFailure(run))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(run.ExceptionMessage))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches Error, stderr and the exception text together. Any mention of ".dll", in any
        /// letter case, counts as a missing dependency.
        /// </summary>
        private static bool IsDependencyFailure(AppleCliToolRunner.CliCommandResult run)
        {
            var combined = $"{run.Error} {run.RawStdErr} {run.ExceptionMessage}";
            return combined.Contains("Apple arac bagimliligi eksik", StringComparison.OrdinalIgnoreCase) ||
                   combined.Contains(".dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the restricted status and copies the message to both ErrorMessage and
        /// OverallMessage. A non-blank fix hint is added only if the list does not already hold it,
        /// compared case-insensitively, so repeated failures do not duplicate hints.
        /// </summary>
        private static AppleConnectionDiagnosticResult FinalizeFailure(AppleConnectionDiagnosticResult result, string failureStage, string message, string suggestedFix)
        {
            result.Status = "Kisitli";
            result.FailureStage = failureStage;
            result.ErrorMessage = message;
            result.OverallMessage = message;
            if (!string.IsNullOrWhiteSpace(suggestedFix) &&
                !result.SuggestedFixes.Contains(suggestedFix, StringComparer.OrdinalIgnoreCase))
            {
                result.SuggestedFixes.Add(suggestedFix);
            }

            return Finalize(result);
        }

        /// <summary>
        /// Replaces blank or whitespace-only statuses with defaults and leaves set values
        /// unchanged. Pending texts such as "Bekleniyor" from the initializer therefore survive an
        /// early failure.
        /// </summary>
        private static AppleConnectionDiagnosticResult Finalize(AppleConnectionDiagnosticResult result)
        {
            result.RequiredToolsStatus = FirstNonEmpty(result.RequiredToolsStatus, "Belirsiz");
            result.DependencyStatus = FirstNonEmpty(result.DependencyStatus, "Belirsiz");
            result.AppleMobileDeviceServiceStatus = FirstNonEmpty(result.AppleMobileDeviceServiceStatus, "Belirsiz");
            result.UsbMuxStatus = FirstNonEmpty(result.UsbMuxStatus, "Belirsiz");
            result.PairStatus = FirstNonEmpty(result.PairStatus, "Belirsiz");
            result.TrustStatus = FirstNonEmpty(result.TrustStatus, "Belirsiz");
            result.LockdownStatus = FirstNonEmpty(result.LockdownStatus, "Belirsiz");
            result.IdeviceInfoStatus = FirstNonEmpty(result.IdeviceInfoStatus, "Belirsiz");
            result.DiagnosticsStatus = FirstNonEmpty(result.DiagnosticsStatus, "Belirsiz");
            result.SyslogStatus = FirstNonEmpty(result.SyslogStatus, "Belirsiz");
            result.CrashReportStatus = FirstNonEmpty(result.CrashReportStatus, "Belirsiz");
            result.ConnectionMode = FirstNonEmpty(result.ConnectionMode, "Unknown");
            result.ActiveProvider = FirstNonEmpty(result.ActiveProvider, "yok");
            result.LibimobileDeviceStatus = FirstNonEmpty(result.LibimobileDeviceStatus, "Bekleniyor");
            result.PyMobileDevice3Status = FirstNonEmpty(result.PyMobileDevice3Status, "Bekleniyor");
            return result;
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, trimmed. For example,
        /// (null, "  ", " Hazir ") gives "Hazir", and all-blank input gives an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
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
    }
}
