namespace SelriZa.UI.Models.Samsung;

public enum SamsungFlashEngineType
{
    DryRun,
    ExternalEngine
}
