namespace SelriZa.UI.Models.Samsung;

public enum SamsungFlashEngineType
{
}
