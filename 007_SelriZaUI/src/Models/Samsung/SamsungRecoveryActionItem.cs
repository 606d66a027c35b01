/*
 * Describes one suggested recovery step: a title, a description and whether it is required.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungRecoveryActionItem
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
}
