using SelriZa.UI.Models.Mtk;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of DryRunMtkEngineAdapter, the program's implementation.</summary>
public interface IMtkEngineAdapter
{
    event EventHandler<MtkOperationLogEntry>? LogReceived;
    MtkEngineStatus GetStatus(MtkEngineProfile profile);
    Task<MtkOperationResult> ExecuteAsync(MtkUnlockPlan plan, MtkDeviceInfo deviceInfo, MtkEngineProfile profile, CancellationToken cancellationToken);
}
