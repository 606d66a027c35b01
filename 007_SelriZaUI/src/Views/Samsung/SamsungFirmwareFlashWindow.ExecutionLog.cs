/*
 * Writes on-disk records of a Samsung firmware flash result. WriteFlashExecutionLogAsync produces
 * a single text log that includes raw engine output. SaveOperationLogAsync produces a Markdown and
 * JSON pair from the same kind of result. SaveDryRunOperationLogAsync builds a result from the
 * cached engine-step results and passes it to SaveOperationLogAsync. Every path resolves its
 * folder with EnsureLogDirectory, writes through AtomicWriteTextAsync, and records each finished
 * file with WriteOperationManifestAsync only after that file's write has completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Views.Samsung
{
    public partial class SamsungFirmwareFlashWindow : Window
    {
        /// <summary>
        /// Produces the plain-text execution log for one flash run, including the full STDOUT and
        /// STDERR captured from the engine.
        /// </summary>
        private async Task WriteFlashExecutionLogAsync(SamsungFlashExecutionResult result, SamsungFlashEngineType engineType, CancellationToken cancellationToken = default)
        {
            // Any exception, including cancellation through the token, is swallowed here, so
            // callers can't tell whether the log or its manifest entry was written.
            try
            {
                var dir = EnsureLogDirectory();
                // The file name is keyed on result.StartedAt to the second, not on the write time,
                // so the name reflects when the flash began.
                var logPath = Path.Combine(dir, $"selriza-owner-samsung-flash-execution-log-{result.StartedAt:yyyyMMdd-HHmmss}.txt");

                // This log shows only the masked engine path and arguments, while the firmware
                // path is written as is. Null timestamps and a null exit code are written as "-".
                // The raw output blocks come last so the fixed header lines stay at the top.
                var lines = new List<string>
                {
                    "SelriZa Sahip Kabini Samsung Firmware Flash Execution Log",
                    $"Generated: {DateTime.Now:O}",
                    $"ArtifactState: {result.ArtifactState}",
                    $"StartedAt: {result.StartedAt:O}",
                    $"FinishedAt: {result.FinishedAt?.ToString("O") ?? "-"}",
                    $"EngineType: {engineType}",
                    $"EnginePath: {result.EnginePathMasked}",
                    $"Model: {result.Model}",
                    $"CSC: {result.Csc}",
                    $"Firmware: {result.FirmwarePath}",
                    $"EngineArguments: {result.EngineArgumentsMasked}",
                    $"DryRun: {result.IsDryRun}",
                    $"Operator: {Environment.UserDomainName}\\{Environment.UserName}",
                    $"Success: {result.Success}",
                    $"ExitCode: {result.ExitCode?.ToString() ?? "-"}",
                    $"AbortReason: {result.AbortReason}",
                    $"CancelReason: {result.CancelReason}",
                    $"CancelRequestedAt: {result.CancelRequestedAt?.ToString("O") ?? "-"}",
                    $"TimeoutStage: {result.TimeoutStage}",
                    $"DeviceDisconnected: {result.DeviceDisconnected}",
                    $"LastSuccessfulStage: {result.LastSuccessfulStage}",
                    $"LastEngineCode: {result.LastEngineCode}",
                    $"LastEngineMessage: {result.LastEngineMessage}",
                    $"Message: {result.Message}",
                    string.Empty,
                    "STDOUT:",
                    result.StdoutRaw,
                    string.Empty,
                    "STDERR:",
                    result.StderrRaw
                };

                // The text is joined with the platform newline before writing, and the manifest
                // call on the next line runs only if this write did not throw.
                await AtomicWriteTextAsync(logPath, string.Join(Environment.NewLine, lines), cancellationToken).ConfigureAwait(false);
                // The manifest entry is given the bare file name plus the full path.
                await WriteOperationManifestAsync(Path.GetFileName(logPath), logPath, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // best effort; UI remains informative
            }
        }

        /// <summary>
        /// Writes the Markdown and JSON operation logs for a result. Unlike the text log, failures
        /// are not caught here and reach the caller.
        /// </summary>
        private async Task SaveOperationLogAsync(SamsungFlashExecutionResult result, SamsungFlashEngineType engineType, CancellationToken cancellationToken = default)
        {
            // Null is rejected up front, because the method writes to result.ArtifactState before
            // reading any other field.
            if (result is null) throw new ArgumentNullException(nameof(result));

            var dir = EnsureLogDirectory();

            // The time is captured once so the .md and .json files get the same suffix and differ
            // only by extension.
            var createdAt = DateTimeOffset.Now;
            // This changes the caller's object, so the Markdown below reports
            // "operation-log-created". The state stays set even if a later write fails.
            result.ArtifactState = "operation-log-created";

            // The name uses createdAt, unlike the text log, which is named from StartedAt.
            var markdownPath = Path.Combine(dir, $"selriza-owner-samsung-operation-log-{createdAt:yyyyMMdd-HHmmss}.md");
            // The Markdown list adds TimeoutSeconds, which the text log lacks. It leaves out trace
            // and operation IDs, engine paths and raw output.
            var mdLines = new[]
            {
                "# SelriZa Sahip Kabini Samsung Operation Log",
                "",
                $"- Artifact state: {result.ArtifactState}",
                $"- Generated: {createdAt:O}",
                $"- Flash started: {result.StartedAt:O}",
                $"- Flash finished: {(result.FinishedAt?.ToString("O") ?? "-")}",
                $"- Operator: {Environment.UserDomainName}\\{Environment.UserName}",
                $"- Engine type: {engineType}",
                $"- Model: {result.Model}",
                $"- CSC: {result.Csc}",
                $"- Timeout: {result.TimeoutSeconds}s",
                $"- Dry run: {result.IsDryRun}",
                $"- Exit code: {result.ExitCode?.ToString() ?? "-"}",
                $"- Success: {result.Success}",
                $"- Abort reason: {result.AbortReason}",
                $"- Cancel reason: {result.CancelReason}",
                $"- Cancel requested: {result.CancelRequestedAt?.ToString("O") ?? "-"}",
                $"- Timeout stage: {result.TimeoutStage}",
                $"- Device disconnected: {result.DeviceDisconnected}",
                $"- Last successful stage: {result.LastSuccessfulStage}",
                $"- Last engine code: {result.LastEngineCode}",
                $"- Last engine message: {result.LastEngineMessage}",
                $"- Message: {result.Message}"
            };

            // Shares the Markdown file's timestamp so the two files can be matched by name.
            var jsonPath = Path.Combine(dir, $"selriza-owner-samsung-operation-log-{createdAt:yyyyMMdd-HHmmss}.json");
            // The anonymous type's property names become the JSON keys. Both EnginePath and
            // EnginePathMasked are included, along with TraceId and OperationId, which the
            // Markdown omits. Times are pre-formatted as round-trip ("O") strings, so a missing
            // time serializes as null.
            var payload = new
            {
                result.TraceId,
                result.OperationId,
                Engine = engineType.ToString(),
                result.Model,
                result.Csc,
                result.EnginePath,
                result.EnginePathMasked,
                result.FirmwarePath,
                result.TimeoutSeconds,
                result.IsDryRun,
                result.Success,
                result.ExitCode,
                result.AbortReason,
                result.CancelReason,
                CancelRequestedAt = result.CancelRequestedAt?.ToString("O"),
                result.TimeoutStage,
                result.DeviceDisconnected,
                result.LastSuccessfulStage,
                result.LastEngineCode,
                result.LastEngineMessage,
                result.Message,
                StartedAt = result.StartedAt.ToString("O"),
                FinishedAt = result.FinishedAt?.ToString("O"),
                Operator = $"{Environment.UserDomainName}\\{Environment.UserName}"
            };

            // Indented output keeps the JSON readable next to the Markdown copy.
            var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            // The writes run one after another. If the JSON write throws, the Markdown file
            // remains but no manifest entry is written for either file.
            await AtomicWriteTextAsync(markdownPath, string.Join(Environment.NewLine, mdLines), cancellationToken).ConfigureAwait(false);
            await AtomicWriteTextAsync(jsonPath, JsonSerializer.Serialize(payload, jsonOptions), cancellationToken).ConfigureAwait(false);

            // Manifest entries are added only after both files exist, Markdown first and then
            // JSON.
            await WriteOperationManifestAsync(Path.GetFileName(markdownPath), markdownPath, cancellationToken).ConfigureAwait(false);
            await WriteOperationManifestAsync(Path.GetFileName(jsonPath), jsonPath, cancellationToken).ConfigureAwait(false);

            // This trace is reached only when both writes and both manifest calls have succeeded,
            // and it records the JSON path.
            LogTrace("Samsung_OperationLog_Saved", $"TraceId={result.TraceId}; OperationId={result.OperationId}; Json={jsonPath}");
        }

        /// <summary>
        /// Builds a dry-run result from the last cached pipeline dry-run, handshake, detect and
        /// self-test results, then saves it as an operation log. No cancellation is possible, and
        /// errors reach the caller.
        /// </summary>
        private async Task SaveDryRunOperationLogAsync(string message)
        {
            // Single-value fields use the first non-null value in the order pipeline, handshake,
            // detect, self-test. For example, with no pipeline result, a handshake ExitCode of
            // null and a detect ExitCode of 0, ExitCode becomes 0. Success and DeviceDisconnected
            // are true if any cached result reports true. An empty string from an earlier result
            // still wins over a later non-empty one, because ?? only skips null. Output is
            // concatenated in a different order (detect, handshake, pipeline, self-test), with
            // blank entries dropped. StartedAt and FinishedAt are read separately from the clock,
            // and a fixed note is appended to the message.
            var result = new SamsungFlashExecutionResult
            {
                IsDryRun = true,
                Success = _lastWritePipelineDryRunResult?.Success == true
                    || _lastEngineHandshakeResult?.Success == true
                    || _lastEngineDetectResult?.Success == true
                    || _lastEngineSelfTestResult?.Success == true,
                Message = message + " Gercek flash/write yapilmadi.",
                StartedAt = DateTime.Now,
                FinishedAt = DateTime.Now,
                ExitCode = _lastWritePipelineDryRunResult?.ExitCode
                    ?? _lastEngineHandshakeResult?.ExitCode
                    ?? _lastEngineDetectResult?.ExitCode
                    ?? _lastEngineSelfTestResult?.ExitCode,
                AbortReason = _lastWritePipelineDryRunResult?.AbortReason
                    ?? _lastEngineHandshakeResult?.AbortReason
                    ?? _lastEngineDetectResult?.AbortReason
                    ?? _lastEngineSelfTestResult?.AbortReason
                    ?? SamsungFlashAbortReason.None,
                CancelRequestedAt = _lastWritePipelineDryRunResult?.CancelRequestedAt
                    ?? _lastEngineHandshakeResult?.CancelRequestedAt
                    ?? _lastEngineDetectResult?.CancelRequestedAt
                    ?? _lastEngineSelfTestResult?.CancelRequestedAt,
                TimeoutStage = FirstVisible(
                    _lastWritePipelineDryRunResult?.TimeoutStage
                    ?? _lastEngineHandshakeResult?.TimeoutStage
                    ?? _lastEngineDetectResult?.TimeoutStage
                    ?? _lastEngineSelfTestResult?.TimeoutStage
                    ?? string.Empty),
                DeviceDisconnected = _lastWritePipelineDryRunResult?.DeviceDisconnected == true
                    || _lastEngineHandshakeResult?.DeviceDisconnected == true
                    || _lastEngineDetectResult?.DeviceDisconnected == true
                    || _lastEngineSelfTestResult?.DeviceDisconnected == true,
                LastSuccessfulStage = FirstVisible(
                    _lastWritePipelineDryRunResult?.LastSuccessfulStage
                    ?? _lastEngineHandshakeResult?.LastSuccessfulStage
                    ?? _lastEngineDetectResult?.LastSuccessfulStage
                    ?? _lastEngineSelfTestResult?.LastSuccessfulStage
                    ?? string.Empty),
                LastEngineCode = FirstVisible(
                    _lastWritePipelineDryRunResult?.LastEngineCode
                    ?? _lastEngineHandshakeResult?.LastEngineCode
                    ?? _lastEngineDetectResult?.LastEngineCode
                    ?? _lastEngineSelfTestResult?.LastEngineCode
                    ?? string.Empty),
                LastEngineMessage = FirstVisible(
                    _lastWritePipelineDryRunResult?.LastEngineMessage
                    ?? _lastEngineHandshakeResult?.LastEngineMessage
                    ?? _lastEngineDetectResult?.LastEngineMessage
                    ?? _lastEngineSelfTestResult?.LastEngineMessage
                    ?? string.Empty),
                StdoutRaw = string.Join(Environment.NewLine, new[]
                {
                    _lastEngineDetectResult?.Stdout,
                    _lastEngineHandshakeResult?.Stdout,
                    _lastWritePipelineDryRunResult?.Stdout,
                    _lastEngineSelfTestResult?.Stdout
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                StderrRaw = string.Join(Environment.NewLine, new[]
                {
                    _lastEngineDetectResult?.Stderr,
                    _lastEngineHandshakeResult?.Stderr,
                    _lastWritePipelineDryRunResult?.Stderr,
                    _lastEngineSelfTestResult?.Stderr
                }.Where(x => !string.IsNullOrWhiteSpace(x)))
            };

            // The engine type is always recorded as ExternalEngine, whichever cached results
            // supplied the values.
            await SaveOperationLogAsync(result, SamsungFlashEngineType.ExternalEngine);
        }
    }
}
