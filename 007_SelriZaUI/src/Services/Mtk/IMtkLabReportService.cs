using SelriZa.UI.Models.Mtk;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkLabReportService, the program's implementation.</summary>
public interface IMtkLabReportService
{
    string LabReportFolder { get; }
    Task<string> SaveAsync(MtkLabVerificationSession session, CancellationToken cancellationToken);
    Task<string> ExportAsync(MtkLabVerificationSession session, string targetPath, CancellationToken cancellationToken);
    IReadOnlyList<MtkLabHistoryItem> LoadHistory();
}
