namespace SelriZa.UI.Models.Samsung;

public class HeimdallStagedFile
{
}
