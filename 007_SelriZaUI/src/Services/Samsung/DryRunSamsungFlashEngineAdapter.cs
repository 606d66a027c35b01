/*
 * Simulates a flash run without touching any device. ExecuteAsync first refuses plans that carry
 * blocking errors or have no commands. Otherwise it walks the command list in order, raising a
 * ProgressChanged event for each command with a 120 ms pause between them. It returns a result
 * marked as a dry run that lists every command it stepped through. All progress goes through
 * Publish.
 */
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public class DryRunSamsungFlashEngineAdapter : ISamsungFlashEngineAdapter
{
    public event EventHandler<SamsungFlashProgressEvent>? ProgressChanged;

    public async Task<SamsungFlashExecutionResult> ExecuteAsync(SamsungFlashExecutionRequest request, CancellationToken cancellationToken)
    {
        var result = new SamsungFlashExecutionResult
        {
            IsDryRun = true,
            StartedAt = DateTime.Now
        };

        // Blocking errors are checked before the empty-command case, so a plan with both reports
        // only the plan errors and never adds the empty-plan error.
        if (request.FlashPlan.BlockingErrors.Count > 0)
        {
            result.Success = false;
            result.Errors.AddRange(request.FlashPlan.BlockingErrors);
            result.Message = "Dry Run engellendi. Engelleyici hatalari duzeltin.";
            result.FinishedAt = DateTime.Now;
            Publish(0, "Blocked", result.Message, isError: true);
            return result;
        }

        if (request.Commands.Count == 0)
        {
            result.Success = false;
            result.Errors.Add("Komut plani bos.");
            result.Message = "Dry Run engellendi. Komut plani olusturulamadi.";
            result.FinishedAt = DateTime.Now;
            Publish(0, "Blocked", result.Message, isError: true);
            return result;
        }

        // Plan warnings are copied only when the run is allowed to proceed, so blocked results
        // carry errors alone.
        result.Warnings.AddRange(request.FlashPlan.Warnings);
        Publish(0, "Dry Run", "Dry Run basladi. Bu fazda USB/protokol/yazma islemi yok.");

        for (var index = 0; index < request.Commands.Count; index++)
        {
            // Cancellation is checked before each command and again during the delay. Either way
            // OperationCanceledException propagates out and no result is returned.
            cancellationToken.ThrowIfCancellationRequested();
            var command = request.Commands[index];
            // The percent is taken before the step runs. With 4 commands the events read 0, 25, 50
            // and 75, and the finish event supplies 100. With 3 commands, index 2 gives 66.67,
            // which rounds to 67.
            var percent = (int)Math.Round((double)index / request.Commands.Count * 100d);
            Publish(percent, command.CommandType.ToString(), command.Description, command);
            result.ExecutedCommands.Add(command);
            await Task.Delay(120, cancellationToken);
        }

        result.Success = true;
        result.Message = "Dry Run tamamlandi. Bu fazda cihaza yazma islemi yapilmadi.";
        result.FinishedAt = DateTime.Now;
        Publish(100, "Finish", result.Message, request.Commands.LastOrDefault());
        return result;
    }

    /// <summary>
    /// Clamps the percent to 0..100 and stamps the time; CurrentCommand is set only for per-command
    /// and finish events.
    /// </summary>
    private void Publish(int percent, string stage, string message, SamsungFlashCommand? command = null, bool isError = false)
    {
        ProgressChanged?.Invoke(this, new SamsungFlashProgressEvent
        {
            Percent = Math.Clamp(percent, 0, 100),
            Stage = stage,
            Message = message,
            CurrentCommand = command,
            IsError = isError,
            CreatedAt = DateTime.Now
        });
    }
}
