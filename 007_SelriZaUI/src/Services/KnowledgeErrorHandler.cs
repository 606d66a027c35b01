using System.Windows;
using SelriZa.UI.Models.Knowledge;

namespace SelriZa.UI.Services;

/// <summary>
/// Turns a knowledge-server error into the status line and the warning box the knowledge windows show.
/// The client already words each failure (licence, timeout, unreachable, unreadable answer).
/// </summary>
public static class KnowledgeErrorHandler
{
    public static string GetMessage(KnowledgeApiException exception) => exception.Message;

    public static void Show(Window owner, string title, KnowledgeApiException exception, string? fallbackMessage = null)
    {
        var message = string.IsNullOrWhiteSpace(fallbackMessage)
            ? GetMessage(exception)
            : fallbackMessage + Environment.NewLine + GetMessage(exception);
        MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
