namespace SelriZa.UI.Services.Samsung;

/// <summary>Shortens a path the engine reported to its file name under the operation's id, so no folder of the shop's machine is shown.</summary>
public static class SamsungEngineRedactionHelper
{
    public static string RedactPath(string? path, string operationId)
    {
        var name = Path.GetFileName((path ?? string.Empty).TrimEnd('\\', '/'));
        return $"<{operationId}>/{name}";
    }
}
