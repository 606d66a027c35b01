using SelriZa.UI.Models.Samsung;
using System.Diagnostics;
using System.Text.Json;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of HybridSamsungCliEngineAdapter, the program's implementation.</summary>
public interface IHybridSamsungCliEngineAdapter
{
    HybridSamsungCliEvaluation Evaluate(SamsungResolvedEngine resolved);
    Task<HybridSamsungCliSmokeTestResult> RunSmokeTestAsync(SamsungExternalEngineOptions options, CancellationToken cancellationToken);
}
