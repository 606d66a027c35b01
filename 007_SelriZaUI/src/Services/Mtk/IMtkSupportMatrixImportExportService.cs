using SelriZa.UI.Models.Mtk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace SelriZa.UI.Services.Mtk;

/// <summary>Contract of MtkSupportMatrixImportExportService, the program's implementation.</summary>
public interface IMtkSupportMatrixImportExportService
{
    Task<MtkImportExportResult> ExportSupportMatrixAsync(string targetPath, CancellationToken cancellationToken);
    Task<MtkImportExportResult> ImportSupportMatrixAsync(string sourcePath, bool overwrite, CancellationToken cancellationToken);
    Task<MtkImportExportResult> ExportEngineProfilesAsync(string targetPath, CancellationToken cancellationToken);
    Task<MtkImportExportResult> ImportEngineProfilesAsync(string sourcePath, bool overwrite, CancellationToken cancellationToken);
    Task<MtkImportExportResult> BackupAsync(CancellationToken cancellationToken);
    Task<MtkImportExportResult> RestoreAsync(string backupFolder, CancellationToken cancellationToken);
}
