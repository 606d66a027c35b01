namespace SelriZa.Core.Models;

/// <summary>Behaviour signals read from an app's package dump; null means unknown.</summary>
public class UserAppSignals
{
    public bool HasLauncher { get; set; }
    public bool HasOverlayPermission { get; set; }
    public bool? HasAccessibilityService { get; set; }
    public bool? HasNotificationListener { get; set; }
    public bool HasBootReceiver { get; set; }
    public bool HasForegroundServiceLikeSignals { get; set; }
    public bool CanQueryAllPackages { get; set; }
    public bool CanInstallPackages { get; set; }
    public bool CanDeletePackages { get; set; }
    public int? ExportedComponentCount { get; set; }
    public List<string> SuspiciousPermissionHints { get; set; } = new();
}
