namespace SelriZa.UI.Models.Samsung;

public class SamsungEngineCrossCheckResult
{
    public bool IsConsistent { get; set; }
}
