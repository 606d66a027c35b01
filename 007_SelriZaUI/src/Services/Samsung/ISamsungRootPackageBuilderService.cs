using K4os.Compression.LZ4.Streams;
using SelriZa.UI.Models.Samsung;
using System.Diagnostics;
using System.Formats.Tar;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungRootPackageBuilderService, the program's implementation.</summary>
public interface ISamsungRootPackageBuilderService
{
    Task<SamsungRootPackageBuildResult> BuildAsync(string apPath, CancellationToken cancellationToken);
}
