using System.Text.RegularExpressions;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Masks what identifies a customer or a technician in text that leaves the shop (lab support
/// packages): IMEI-like digit runs, the phone's serial after a serial key, and the Windows user name
/// in profile paths.
/// </summary>
public class SamsungSensitiveDataRedactor
{
    private static readonly Regex ImeiRegex = new(@"(?<!\d)\d{14,16}(?!\d)", RegexOptions.Compiled);
    private static readonly Regex SerialRegex = new(@"(?<key>serial(?:no|number)?[""']?\s*[:=]\s*[""']?)(?<value>[A-Za-z0-9]{6,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UserPathRegex = new(@"(?<prefix>[A-Za-z]:[\\/]+Users[\\/]+)(?<user>[^\\/\r\n""]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string Redact(string? text)
    {
        var value = ImeiRegex.Replace(text ?? string.Empty, "<imei>");
        value = SerialRegex.Replace(value, match => match.Groups["key"].Value + "<serial>");
        return UserPathRegex.Replace(value, match => match.Groups["prefix"].Value + "<user>");
    }
}
