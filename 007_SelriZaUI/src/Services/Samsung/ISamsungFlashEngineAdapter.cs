using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of DryRunSamsungFlashEngineAdapter, the program's implementation.</summary>
public interface ISamsungFlashEngineAdapter
{
    event EventHandler<SamsungFlashProgressEvent>? ProgressChanged;
    Task<SamsungFlashExecutionResult> ExecuteAsync(SamsungFlashExecutionRequest request, CancellationToken cancellationToken);
}
