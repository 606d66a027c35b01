namespace SelriZa.UI.Models.Samsung;

public class HeimdallCliPlanResult
{
}
