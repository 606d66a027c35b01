using SelriZa.Core.Models;

namespace SelriZa.UI.Services;

/// <summary>
/// Appends one line per user action (area, action, status, message, device, elapsed time) to the
/// activity log under LocalApplicationData\SelriZa\Logs. A failed write never stops the action.
/// </summary>
public static class ActivityLogService
{
    private static readonly object Sync = new();

    public static string LogPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "Logs", "activity.log");

    public static void Track(string area, string action, string status, string? message = null, DeviceInfo? device = null, TimeSpan? duration = null)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {area}/{action} {status}";
        if (device != null)
            line += $" | {device.SelectionLabel}";
        if (duration.HasValue)
            line += $" | {duration.Value.TotalSeconds:0.0} sn";
        if (!string.IsNullOrWhiteSpace(message))
            line += " | " + message;

        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch { }
    }
}
