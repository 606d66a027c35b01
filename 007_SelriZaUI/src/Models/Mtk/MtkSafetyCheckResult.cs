namespace SelriZa.UI.Models.Mtk;

/// <summary>
/// The checks of one operation; the window confirms them one by one, so Passed and Message are
/// read off the checks as they stand.
/// </summary>
public class MtkSafetyCheckResult
{
    public List<MtkSafetyCheck> Checks { get; set; } = new();
    public string Message => Passed ? "Guvenlik onaylari tamam." : "Onaylanmayan zorunlu kontroller: " + string.Join(", ", Checks.Where(x => x.Required && !x.Confirmed).Select(x => x.Id)) + ".";
    public bool Passed => Checks.Where(x => x.Required).All(x => x.Confirmed);
}
