namespace SelriZa.UI.Models.Samsung;

/// <summary>The raw device paths of the last download-mode (ID:COM) scan, as the lab package lists them.</summary>
public class SamsungIdloRawResult
{
    public List<string> DetectedPaths { get; set; } = [];
}
