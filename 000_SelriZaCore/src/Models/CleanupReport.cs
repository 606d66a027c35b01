namespace SelriZa.Core.Models;

/// <summary>The steps of one cleanup (uninstall or notification cleanup) and their outcome.</summary>
public class CleanupReport
{
    public string Title { get; set; } = string.Empty;
    public List<CleanupActionResult> Actions { get; } = new();
    public int SuccessCount => Actions.Count(x => x.Success);

    /// <summary>One line per action: "[OK] target - action: detail" or "[HATA] ...".</summary>
    public IEnumerable<string> ToLogLines()
    {
        yield return $"{Title}: {SuccessCount}/{Actions.Count} başarılı";
        foreach (var action in Actions)
            yield return $"[{(action.Success ? "OK" : "HATA")}] {action.Target} - {action.Action}: {action.Detail}";
    }

    public string ToDisplayText() => string.Join(Environment.NewLine, ToLogLines());
}
