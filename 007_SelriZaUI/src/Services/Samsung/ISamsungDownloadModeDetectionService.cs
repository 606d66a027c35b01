using SelriZa.UI.Models.Samsung;
using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungDownloadModeDetectionService, the program's implementation.</summary>
public interface ISamsungDownloadModeDetectionService
{
    Task<IReadOnlyList<SamsungDetectedDevice>> DetectAsync(CancellationToken cancellationToken);
}
