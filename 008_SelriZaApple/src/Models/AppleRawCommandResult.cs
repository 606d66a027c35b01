namespace SelriZa.Apple.Models;

public class AppleRawCommandResult
{
    public string Command { get; set; } = string.Empty;
    public DateTime Started { get; set; }
    public string Status { get; set; } = string.Empty;
    public string StdOut { get; set; } = string.Empty;
    public string ToolName { get; set; } = string.Empty;
    public int ExitCode { get; set; }
    public long DurationMs { get; set; }
}
