namespace SelriZa.UI.Models.Samsung;

public enum SamsungExternalEngineProfileType
{
    Unknown,
    OdinCli,
    OdinGuiManual,
    Heimdall,
    GenericExternal,
    CustomTemplate,
    OdinCompatiblePreview
}
