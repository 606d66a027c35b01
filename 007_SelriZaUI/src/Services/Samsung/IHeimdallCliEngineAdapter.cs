using K4os.Compression.LZ4.Streams;
using SelriZa.UI.Models.Samsung;
using System.Diagnostics;
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of HeimdallCliEngineAdapter, the program's implementation.</summary>
public interface IHeimdallCliEngineAdapter
{
    Task<HeimdallCliPlanResult> BuildPlanPreviewAsync(HeimdallCliEngineOptions options, SamsungFlashPlan plan, CancellationToken cancellationToken);
    Task<HeimdallStagingResult> StageMappedImagesAsync(HeimdallCliEngineOptions options, SamsungFlashPlan plan, HeimdallCliPlanResult planResult, CancellationToken cancellationToken, Action<string>? progress = null);
}
