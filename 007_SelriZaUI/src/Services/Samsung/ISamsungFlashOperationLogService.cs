using SelriZa.UI.Models.Samsung;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungFlashOperationLogService, the program's implementation.</summary>
public interface ISamsungFlashOperationLogService
{
    string LogFolder { get; }
    Task<string> SaveAsync(SamsungFlashOperationLog log, CancellationToken cancellationToken);
}
