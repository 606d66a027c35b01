using SelriZa.UI.Models.Xiaomi;
using System.IO;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Xiaomi;

/// <summary>Contract of XiaomiFastbootFlashRunner, the program's implementation.</summary>
public interface IXiaomiFastbootFlashRunner
{
    event EventHandler<XiaomiFastbootProgressEvent>? ProgressChanged;
    Task<XiaomiFastbootExecutionResult> ExecuteAsync(XiaomiFastbootExecutionRequest request, CancellationToken cancellationToken);
}
