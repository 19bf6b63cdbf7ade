/*
 * Shows a MessageBox that the given window owns, or an ownerless one when owner is null.
 */
using System.Windows;

namespace PririFen.Helpers;

public static class AppMessageBox
{
    public static MessageBoxResult Show(
        Window? owner,
        string message,
        string caption,
        MessageBoxButton button = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        return owner is null
            ? MessageBox.Show(message, caption, button, icon)
            : MessageBox.Show(owner, message, caption, button, icon);
    }
}
