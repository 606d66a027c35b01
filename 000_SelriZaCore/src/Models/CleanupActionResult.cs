namespace SelriZa.Core.Models;

/// <summary>One step of a cleanup: what it acted on, what it did, and how it went.</summary>
public class CleanupActionResult
{
    public string Target { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Detail { get; set; } = string.Empty;
}
