/*
 * Contract that copies listed files under a target root and returns a BackupResult.
 */
using SelriZa.Core.Models;

namespace SelriZa.Backup.Interfaces
{
    public interface IBackupService
    {
        BackupResult CopyFiles(List<FileItemInfo> files, string targetRootPath);
    }
}
