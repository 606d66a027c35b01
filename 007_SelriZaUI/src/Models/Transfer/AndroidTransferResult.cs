namespace SelriZa.UI.Models.Transfer;

/// <summary>Outcome of a phone backup or an Android-to-Android transfer.</summary>
public class AndroidTransferResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string BackupFolder { get; set; } = string.Empty;
    public long PreparedBytes { get; set; }
    public long PushedBytes { get; set; }
    public int RestoredContacts { get; set; }
    public int InstalledApps { get; set; }
    public int FailedApps { get; set; }
}
