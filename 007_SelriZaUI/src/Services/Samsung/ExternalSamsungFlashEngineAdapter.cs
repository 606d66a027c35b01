/*
 * Runs an external executable as a child process in one of two modes chosen by
 * request.RealFlashMode. Outside ExecuteFlash it runs a smoke test: it starts the executable with
 * one probe argument under a 1 to 10 second timeout, then writes a capability verdict back onto
 * the options object. In ExecuteFlash it passes a chain of guards, including that stored verdict,
 * before launching with arguments built from the command preview and judging the run by exit code
 * and output keywords. Both modes stream stdout and stderr into the result and forward each line
 * as a progress event.
 */
using System.Diagnostics;
using System.IO;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class ExternalSamsungFlashEngineAdapter : ISamsungFlashEngineAdapter
{
    /// <summary>
    /// Turns each captured output line into a progress event; when no parser is passed, the
    /// constructor creates a SamsungProcessLogParser.
    /// </summary>
    private readonly ISamsungProcessLogParser _logParser;

    public event EventHandler<SamsungFlashProgressEvent>? ProgressChanged;

    public ExternalSamsungFlashEngineAdapter(ISamsungProcessLogParser? logParser = null)
    {
        _logParser = logParser ?? new SamsungProcessLogParser();
    }

    public async Task<SamsungFlashExecutionResult> ExecuteAsync(SamsungFlashExecutionRequest request, CancellationToken cancellationToken)
    {
        // IsDryRun is true for every mode except ExecuteFlash, so smoke-test results are reported
        // as dry runs even though a process is started.
        var result = new SamsungFlashExecutionResult
        {
            IsDryRun = request.RealFlashMode != SamsungRealFlashMode.ExecuteFlash,
            RealFlashMode = request.RealFlashMode,
            StartedAt = DateTime.Now
        };
        // With no options in the request a fresh default instance is used, and the capability
        // flags written below then land on that local object, which the caller never receives.
        var options = request.ExternalEngineOptions ?? new SamsungExternalEngineOptions();

        // The path checks run before the mode branch, so a real flash with a blank or missing
        // executable also fails here as EngineNotConfigured, with ENGINE_NOT_CONFIGURED or
        // ENGINE_NOT_FOUND.
        if (string.IsNullOrWhiteSpace(options.ExecutablePath))
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.EngineNotConfigured;
            result.Message = "External engine yolu henuz ayarlanmadi.";
            result.LastEngineCode = "ENGINE_NOT_CONFIGURED";
            result.LastEngineMessage = result.Message;
            result.Errors.Add(result.Message);
            result.FinishedAt = DateTime.Now;
            Publish(0, "Engine validation", result.Message, isError: true);
            return result;
        }

        if (!File.Exists(options.ExecutablePath))
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.EngineNotConfigured;
            result.Message = "External engine dosyasi bulunamadi.";
            result.LastEngineCode = "ENGINE_NOT_FOUND";
            result.LastEngineMessage = result.Message;
            result.Errors.Add(result.Message);
            result.FinishedAt = DateTime.Now;
            Publish(0, "Engine validation", result.Message, isError: true);
            return result;
        }

        if (request.RealFlashMode == SamsungRealFlashMode.ExecuteFlash)
        {
            return await ExecuteRealFlashAsync(request, options, result, cancellationToken);
        }

        // Earlier capability results are cleared before probing. If this run throws or times out,
        // no stale supported verdict from an earlier smoke test is left for ExecuteRealFlashAsync
        // to read.
        options.SupportsCommandLineAutomation = null;
        options.IsGuiOnlyEngine = false;
        options.LastSmokeTestExitCode = null;
        options.LastSmokeTestTimedOut = false;
        options.CapabilityMessage = "External engine capability testi basladi.";
        Publish(0, "Smoke Test", "External engine smoke/path validation basladi. Gercek flash komutu calistirilmaz.");

        using var process = new Process();
        try
        {
            // Without a configured working directory the executable's own folder is used, falling
            // back to the current directory when the path has no directory part.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = options.ExecutablePath,
                WorkingDirectory = string.IsNullOrWhiteSpace(options.WorkingDirectory)
                    ? Path.GetDirectoryName(options.ExecutablePath) ?? Environment.CurrentDirectory
                    : options.WorkingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = options.CaptureStdout,
                RedirectStandardError = options.CaptureStderr,
                CreateNoWindow = true
            };

            // The probe argument is the profile's SmokeTestArgument, else the whole
            // ArgumentsTemplate, else "--version". It is added as a single ArgumentList entry, so
            // a template containing spaces reaches the process as one argument rather than being
            // split.
            var smokePreviewArgument = string.IsNullOrWhiteSpace(options.Profile.SmokeTestArgument)
                ? options.ArgumentsTemplate
                : options.Profile.SmokeTestArgument;
            process.StartInfo.ArgumentList.Add(string.IsNullOrWhiteSpace(smokePreviewArgument) ? "--version" : smokePreviewArgument);

            try
            {
                process.Start();

                // Both readers start before the wait for exit, so the child cannot stall on a full
                // output pipe. A stream that is not redirected gets a completed task, and nothing
                // is collected from it.
                var stdoutTask = options.CaptureStdout ? ReadStreamAsync(process.StandardOutput, isStdErr: false, result, cancellationToken) : Task.CompletedTask;
                var stderrTask = options.CaptureStderr ? ReadStreamAsync(process.StandardError, isStdErr: true, result, cancellationToken) : Task.CompletedTask;

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source trips on the caller's token or after the timeout, which is
                // clamped to 1..10 seconds. A configured 30 gives 10, and 0 or a negative value
                // gives 1.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(options.TimeoutSeconds, 1, 10)));
                await process.WaitForExitAsync(timeoutCts.Token);
                // Readers are awaited after exit so StdoutRaw and StderrRaw are complete before
                // ApplyCapabilityResult inspects them. They observe the caller's token, not the
                // timeout.
                await Task.WhenAll(stdoutTask, stderrTask);
                result.ExitCode = process.ExitCode;
                options.LastSmokeTestExitCode = process.ExitCode;
                ApplyCapabilityResult(options, result);
                // Success here means only that CLI automation was confirmed; an exit code of 0
                // with no output still counts as a failure.
                result.Success = options.SupportsCommandLineAutomation == true;
                result.Message = options.CapabilityMessage;
                result.FinishedAt = DateTime.Now;
                Publish(100, "Smoke Test", result.Message, isError: !result.Success);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                options.LastSmokeTestTimedOut = true;
                options.LastSmokeTestExitCode = null;
                MarkUnsupportedGuiOrTimeout(options);
                result.Success = false;
                // A timeout and a caller cancel both arrive as OperationCanceledException, so the
                // caller's token decides the label. If the caller cancelled, the result gets
                // UserCancelled, USER_ABORT and a CancelRequestedAt time. Otherwise it gets
                // ProcessTimeout, PROCESS_TIMEOUT and TimeoutStage "Smoke Test".
                result.AbortReason = cancellationToken.IsCancellationRequested ? SamsungFlashAbortReason.UserCancelled : SamsungFlashAbortReason.ProcessTimeout;
                result.CancelRequestedAt = cancellationToken.IsCancellationRequested ? DateTime.Now : null;
                result.TimeoutStage = cancellationToken.IsCancellationRequested ? string.Empty : "Smoke Test";
                result.LastSuccessfulStage = "Smoke Test";
                result.LastEngineCode = cancellationToken.IsCancellationRequested ? "USER_ABORT" : "PROCESS_TIMEOUT";
                result.Message = options.CapabilityMessage;
                result.LastEngineMessage = result.Message;
                result.Errors.Add(result.Message);
                result.FinishedAt = DateTime.Now;
                Publish(0, "Abort", result.Message, isError: true);
            }
            catch (Exception ex)
            {
                // Any other failure, such as the executable failing to start, records the
                // exception text and marks automation unsupported, while IsGuiOnlyEngine keeps the
                // value set before the run.
                result.Success = false;
                result.AbortReason = SamsungFlashAbortReason.ProcessError;
                result.Message = "External engine smoke test baslatilamadi.";
                result.LastEngineCode = "UNKNOWN_ERROR";
                result.LastEngineMessage = ex.Message;
                result.Errors.Add(ex.Message);
                options.SupportsCommandLineAutomation = false;
                options.CapabilityMessage = "External engine smoke test baslatilamadi. Otomatik flash blocked.";
                result.FinishedAt = DateTime.Now;
                Publish(0, "Process error", result.Message, isError: true);
            }

            return result;
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Reached only in ExecuteFlash mode after the executable path was checked, with the result
    /// already flagged as not a dry run. Each guard below returns early with Success false, an
    /// abort reason and an engine code. A process is started only when every guard passes.
    /// </summary>
    private async Task<SamsungFlashExecutionResult> ExecuteRealFlashAsync(
        SamsungFlashExecutionRequest request,
        SamsungExternalEngineOptions options,
        SamsungFlashExecutionResult result,
        CancellationToken cancellationToken)
    {
        // The static write switch is checked first, so while it is off no other condition is
        // examined and the result reads WRITE_DISABLED.
        if (!SamsungEngineWriteLock.EngineWriteEnabled)
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.BlockedByPlan;
            result.Message = "Engine write fazi kapali. Gercek flash/write bu build'de calistirilmaz.";
            result.LastEngineCode = "WRITE_DISABLED";
            result.LastEngineMessage = result.Message;
            result.Errors.Add(result.Message);
            result.FinishedAt = DateTime.Now;
            Publish(0, "Write Lock", result.Message, isError: true);
            return result;
        }

        // Requires a verdict that a smoke test stored on this options object. Null (never tested,
        // or reset) or false blocks, and so does the GUI-only flag. The stored CapabilityMessage
        // is reused as the error when it is not blank.
        if (options.SupportsCommandLineAutomation != true || options.IsGuiOnlyEngine)
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.BlockedByPlan;
            result.LastEngineCode = "ENGINE_VALIDATION_FAILED";
            result.Errors.Add(string.IsNullOrWhiteSpace(options.CapabilityMessage)
                ? "Engine CLI automation capability bilinmiyor veya desteklenmiyor."
                : options.CapabilityMessage);
            result.Message = "Gercek flash baslatilmadi. CLI destekli engine dogrulanmadi.";
            result.LastEngineMessage = result.Message;
            result.FinishedAt = DateTime.Now;
            Publish(0, "Real Flash Blocked", result.Message, isError: true);
            return result;
        }

        // A missing gate and a gate with IsAllowed false are both blocked; only a present gate
        // contributes its BlockedReasons.
        if (request.RealFlashGate?.IsAllowed != true)
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.BlockedByPlan;
            result.LastEngineCode = "GATE_BLOCKED";
            if (request.RealFlashGate == null)
            {
                result.Errors.Add("Gercek flash gate onayi yok.");
            }
            else
            {
                result.Errors.AddRange(request.RealFlashGate.BlockedReasons);
            }
            result.Message = "Gercek flash baslatilmadi. Gate kontrolleri tamamlanmadi.";
            result.LastEngineMessage = result.Message;
            result.FinishedAt = DateTime.Now;
            Publish(0, "Real Flash Blocked", result.Message, isError: true);
            return result;
        }

        var preview = request.ExternalCommandPreview;
        // A preview with no arguments is treated like no preview, since BuildRawArgumentList would
        // then emit only the verb and fixed flags.
        if (preview == null || preview.Arguments.Count == 0)
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.BlockedByPlan;
            result.LastEngineCode = "COMMAND_PREVIEW_MISSING";
            result.Errors.Add("External command preview yok.");
            result.Message = "Gercek flash baslatilmadi. External komut preview olusturulmadi.";
            result.LastEngineMessage = result.Message;
            result.FinishedAt = DateTime.Now;
            Publish(0, "Real Flash Blocked", result.Message, isError: true);
            return result;
        }

        // Uses the same working-directory rule as the smoke test, but here the folder must exist
        // before anything is started.
        var workingDirectory = string.IsNullOrWhiteSpace(options.WorkingDirectory)
            ? Path.GetDirectoryName(options.ExecutablePath) ?? Environment.CurrentDirectory
            : options.WorkingDirectory;

        if (!Directory.Exists(workingDirectory))
        {
            result.Success = false;
            result.AbortReason = SamsungFlashAbortReason.EngineNotConfigured;
            result.LastEngineCode = "ENGINE_WORKDIR_INVALID";
            result.Errors.Add("External engine working directory bulunamadi.");
            result.Message = "Gercek flash baslatilmadi. WorkingDirectory gecersiz.";
            result.LastEngineMessage = result.Message;
            result.FinishedAt = DateTime.Now;
            Publish(0, "Engine validation", result.Message, isError: true);
            return result;
        }

        // These two events are raised before the process exists. Percent then goes to 10 at start
        // and to 100 at the end, with only parsed output lines in between.
        Publish(0, "Pre-flight", "Final confirmation alindi. External engine gercek flash process baslatiliyor.");
        Publish(5, "Arguments", "BL/AP/CP/HOME_CSC argumentleri ArgumentList ile dogrulandi.");

        using var process = new Process();
        try
        {
            process.StartInfo = new ProcessStartInfo
            {
                FileName = options.ExecutablePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = options.CaptureStdout,
                RedirectStandardError = options.CaptureStderr,
                CreateNoWindow = true
            };

            // Arguments are added one by one through ArgumentList, so file paths with spaces stay
            // single arguments without manual quoting.
            foreach (var argument in BuildRawArgumentList(preview))
            {
                process.StartInfo.ArgumentList.Add(argument);
            }

            try
            {
                process.Start();
                Publish(10, "Engine", "Engine process baslatildi.");

                var stdoutTask = options.CaptureStdout ? ReadStreamAsync(process.StandardOutput, isStdErr: false, result, cancellationToken) : Task.CompletedTask;
                var stderrTask = options.CaptureStderr ? ReadStreamAsync(process.StandardError, isStdErr: true, result, cancellationToken) : Task.CompletedTask;

                // Unlike the smoke test there is no timeout here. Only the caller's token ends the
                // wait, which is why every cancellation below is labelled UserCancelled.
                await process.WaitForExitAsync(cancellationToken);
                await Task.WhenAll(stdoutTask, stderrTask);

                result.ExitCode = process.ExitCode;
                // The exit code is stored first because EvaluateProcessResult reads it together
                // with the collected output.
                EvaluateProcessResult(result);
                result.FinishedAt = DateTime.Now;
                Publish(100, result.Success ? "PASS" : "FAIL", result.Message, isError: !result.Success);
            }
            catch (OperationCanceledException)
            {
                // Stops the engine so it does not keep writing after the cancel has been reported.
                TryKill(process);
                result.Success = false;
                result.AbortReason = SamsungFlashAbortReason.UserCancelled;
                result.CancelRequestedAt = DateTime.Now;
                result.LastSuccessfulStage = "Engine";
                result.LastEngineCode = "USER_ABORT";
                result.Message = "Gercek flash process kullanici tarafindan iptal edildi.";
                result.LastEngineMessage = result.Message;
                result.Errors.Add(result.Message);
                result.FinishedAt = DateTime.Now;
                Publish(0, "Abort", result.Message, isError: true);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.AbortReason = SamsungFlashAbortReason.ProcessError;
                result.LastEngineCode = "UNKNOWN_ERROR";
                result.Message = "Gercek flash process baslatilamadi.";
                result.LastEngineMessage = ex.Message;
                result.Errors.Add(ex.Message);
                result.FinishedAt = DateTime.Now;
                Publish(0, "Process error", result.Message, isError: true);
            }

            return result;
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Arguments are emitted in ascending Order, each as the profile prefix plus slot name,
    /// followed by its value. With prefix "--", BL at order 1 and HOME_CSC at order 2 pointing to
    /// HOME_CSC_x.tar, the list is: flash --bl &lt;BL path&gt; --csc &lt;path&gt; --mode home-csc
    /// --no-pit --no-repartition.
    /// </summary>
    private static IEnumerable<string> BuildRawArgumentList(SamsungExternalCommandPreview preview)
    {
        // The engine's flash command takes lower-case slot names, HOME_CSC through --csc with
        // --mode home-csc, and an explicit PIT and re-partition choice.
        yield return "flash";
        foreach (var argument in preview.Arguments.OrderBy(x => x.Order))
        {
            yield return preview.Profile.SlotArgumentPrefix + (argument.Name == "HOME_CSC" ? "csc" : argument.Name.ToLowerInvariant());
            yield return argument.Value;
        }

        yield return "--mode";
        // The mode is home-csc only when an argument named exactly HOME_CSC points to a file whose
        // name starts with HOME_CSC, ignoring case. A plain CSC slot, a differently named file or
        // no CSC slot at all yields csc.
        yield return preview.Arguments.Any(x => x.Name == "HOME_CSC" && Path.GetFileName(x.Value).StartsWith("HOME_CSC", StringComparison.OrdinalIgnoreCase)) ? "home-csc" : "csc";
        yield return "--no-pit";
        yield return "--no-repartition";
    }

    /// <summary>
    /// Failure wins over the exit code. Exit 0 still fails when the lowercased stdout plus stderr
    /// contains fail, error or exception anywhere, even inside a longer word. For example, exit 0
    /// with "Write PASS" gives Success and no warning, exit 0 with "done" gives Success plus a
    /// warning, and exit 1 fails even if "pass" appears.
    /// </summary>
    private static void EvaluateProcessResult(SamsungFlashExecutionResult result)
    {
        var combined = (result.StdoutRaw + Environment.NewLine + result.StderrRaw).ToLowerInvariant();
        var containsFail = combined.Contains("fail", StringComparison.Ordinal)
            || combined.Contains("failed", StringComparison.Ordinal)
            || combined.Contains("error", StringComparison.Ordinal)
            || combined.Contains("exception", StringComparison.Ordinal);
        var containsPass = combined.Contains("pass", StringComparison.Ordinal)
            || combined.Contains("success", StringComparison.Ordinal)
            || combined.Contains("succeed", StringComparison.Ordinal);

        if (result.ExitCode != 0 || containsFail)
        {
            result.Success = false;
            result.Message = $"External engine flash FAIL. ExitCode: {result.ExitCode}";
            // ENGINE_OUTPUT_FAILED means the exit code was 0 and only the keyword check failed.
            // When both conditions hold, both error lines are added.
            result.LastEngineCode = result.ExitCode == 0 ? "ENGINE_OUTPUT_FAILED" : "PROCESS_EXITED_UNEXPECTEDLY";
            result.LastEngineMessage = result.Message;
            if (result.ExitCode != 0)
            {
                result.Errors.Add("External engine ExitCode 0 degil.");
            }
            if (containsFail)
            {
                result.Errors.Add("External engine output hata kelimesi iceriyor.");
            }
            return;
        }

        result.Success = true;
        result.Message = $"External engine flash PASS. ExitCode: {result.ExitCode}";
        result.LastSuccessfulStage = "PASS";
        result.LastEngineCode = "PASS";
        result.LastEngineMessage = result.Message;
        if (!containsPass)
        {
            result.Warnings.Add("ExitCode 0 ancak output icinde PASS/SUCCESS ifadesi yakalanmadi.");
        }
    }

    /// <summary>
    /// Sets the verdict in a fixed order. A zero exit code with any non-blank output means
    /// supported. Otherwise, a path flagged by the name check retypes the profile to the manual GUI
    /// type and marks it GUI only. Anything else is unsupported, with the message chosen by whether
    /// the exit code was 0. With both captures off, this run collects no output.
    /// </summary>
    private static void ApplyCapabilityResult(SamsungExternalEngineOptions options, SamsungFlashExecutionResult result)
    {
        var outputWasEmpty = string.IsNullOrWhiteSpace((result.StdoutRaw + result.StderrRaw).Trim());
        var odinGuiPath = IsLikelyOdinGuiExecutable(options.ExecutablePath);

        if (result.ExitCode == 0 && !outputWasEmpty)
        {
            options.SupportsCommandLineAutomation = true;
            options.IsGuiOnlyEngine = false;
            options.CapabilityMessage = "Engine CLI automation destekli gorunuyor. Smoke test text output ile tamamlandi.";
            return;
        }

        if (odinGuiPath)
        {
            options.Profile.ProfileType = SamsungExternalEngineProfileType.OdinGuiManual;
            options.Profile.DisplayName = "Odin GUI Manual";
            options.SupportsCommandLineAutomation = false;
            options.IsGuiOnlyEngine = true;
            options.CapabilityMessage = "Secilen engine GUI uygulamasi gibi davraniyor. Otomatik flash icin komut satiri destekli engine gerekir.";
            return;
        }

        options.SupportsCommandLineAutomation = false;
        options.IsGuiOnlyEngine = false;
        options.CapabilityMessage = result.ExitCode == 0
            ? "Engine smoke test cikti uretmeden bitti. CLI automation capability dogrulanamadi; otomatik flash blocked."
            : "Engine smoke test hata kodu ile bitti. CLI automation capability dogrulanamadi; otomatik flash blocked.";
    }

    /// <summary>
    /// Called after a timeout or cancel, when there is no exit code, so only the name check
    /// applies. Because the smoke path cleared IsGuiOnlyEngine beforehand, the GUI message appears
    /// only when the name matches; otherwise the timeout message is used. Automation is marked
    /// unsupported in both cases.
    /// </summary>
    private static void MarkUnsupportedGuiOrTimeout(SamsungExternalEngineOptions options)
    {
        if (IsLikelyOdinGuiExecutable(options.ExecutablePath))
        {
            options.Profile.ProfileType = SamsungExternalEngineProfileType.OdinGuiManual;
            options.Profile.DisplayName = "Odin GUI Manual";
            options.IsGuiOnlyEngine = true;
        }

        options.SupportsCommandLineAutomation = false;
        options.CapabilityMessage = options.IsGuiOnlyEngine
            ? "Secilen engine GUI uygulamasi gibi davraniyor. Otomatik flash icin komut satiri destekli engine gerekir."
            : "Engine smoke test zaman asimina ugradi. CLI automation capability dogrulanamadi; otomatik flash blocked.";
    }

    /// <summary>
    /// The file name without extension is matched against one token, and the full path against two
    /// more, all ignoring case. A match in a folder name alone therefore also counts.
    /// </summary>
    private static bool IsLikelyOdinGuiExecutable(string executablePath)
    {
        return Path.GetFileNameWithoutExtension(executablePath).Contains("Odin", StringComparison.OrdinalIgnoreCase)
            || executablePath.Contains("Odin3", StringComparison.OrdinalIgnoreCase)
            || executablePath.Contains("Odin v3", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads one line at a time until end of stream, appending it with a newline to StderrRaw or
    /// StdoutRaw. It then raises the parser's event for that line, so output appears as progress
    /// while the process runs. A cancelled caller token ends the loop with
    /// OperationCanceledException, which the callers' catch blocks handle.
    /// </summary>
    private async Task ReadStreamAsync(StreamReader reader, bool isStdErr, SamsungFlashExecutionResult result, CancellationToken cancellationToken)
    {
        // The read itself is awaited, so a silent process never blocks the caller's thread.
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (isStdErr)
            {
                result.StderrRaw += line + Environment.NewLine;
            }
            else
            {
                result.StdoutRaw += line + Environment.NewLine;
            }

            ProgressChanged?.Invoke(this, _logParser.ParseLine(line, isStdErr));
        }
    }

    /// <summary>
    /// Status events never carry a CurrentCommand; the percent is clamped to 0..100.
    /// </summary>
    private void Publish(int percent, string stage, string message, bool isError = false)
    {
        ProgressChanged?.Invoke(this, new SamsungFlashProgressEvent
        {
            Percent = Math.Clamp(percent, 0, 100),
            Stage = stage,
            Message = message,
            IsError = isError,
            CreatedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Kills only a process that is still running, and takes its whole process tree so processes
    /// the engine started stop as well.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Process may already be gone.
        }
    }
}
