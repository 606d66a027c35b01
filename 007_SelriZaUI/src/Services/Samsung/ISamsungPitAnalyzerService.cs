using SelriZa.UI.Models.Samsung;
using System.Text;

namespace SelriZa.UI.Services.Samsung;

/// <summary>Contract of SamsungPitAnalyzerService, the program's implementation.</summary>
public interface ISamsungPitAnalyzerService
{
    Task<SamsungPitAnalysisResult> AnalyzeAsync(string path, CancellationToken cancellationToken);
}
