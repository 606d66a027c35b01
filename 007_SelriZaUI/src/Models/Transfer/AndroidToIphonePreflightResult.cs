namespace SelriZa.UI.Models.Transfer;

public class AndroidToIphonePreflightResult
{
    public string AndroidModel { get; set; } = string.Empty;
    public string AndroidVersion { get; set; } = string.Empty;
    /// <summary>Every check passed or only warns; one blocked check stops the transfer.</summary>
    public bool CanContinue => Checks.All(check => check.State != TransferCheckState.Blocked);
    public List<TransferPreflightCheck> Checks { get; set; } = new();
    public int ContactCount { get; set; }
    public int DocumentFileCount { get; set; }
    public int DownloadFileCount { get; set; }
    public long EstimatedBytes { get; set; }
    public bool IsAndroidTarget { get; set; }
    public int MusicFileCount { get; set; }
    public int PhotoCount { get; set; }
    public TransferSelectionOptions Selection { get; set; } = new();
    public string SourceSerial { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string TargetAndroidModel { get; set; } = string.Empty;
    public string TargetAndroidVersion { get; set; } = string.Empty;
    public long TargetFreeBytes { get; set; }
    public string TargetSerial { get; set; } = string.Empty;
    public int UserAppCount { get; set; }
    public int VideoCount { get; set; }
    public int WhatsAppMediaCount { get; set; }
    public string IphoneModel { get; set; } = string.Empty;
}
