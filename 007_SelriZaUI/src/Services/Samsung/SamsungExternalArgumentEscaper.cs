namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Quotes one command-line argument for the external engine: the value is always wrapped in double
/// quotes, with backslashes doubled and embedded quotes escaped, so paths with spaces or Turkish
/// letters reach the engine as one argument.
/// </summary>
public class SamsungExternalArgumentEscaper : ISamsungExternalArgumentEscaper
{
    public string Escape(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
