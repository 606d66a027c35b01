using SelriZa.UI.Models.Mtk;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkReportService, the program's implementation.</summary>
public interface IMtkReportService
{
    string ReportFolder { get; }
    Task<string> SaveAsync(MtkReport report, CancellationToken cancellationToken);
}
