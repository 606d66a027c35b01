namespace SelriZa.UI.Models.Knowledge;

public class OpenBoardDataBoard
{
    public string BoardPath { get; set; } = string.Empty;
}
