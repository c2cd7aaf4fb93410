using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Dialogs;

/// <summary>
/// MessageBox shown over the application's active window (so it stays in front of it and centred on it),
/// or on its own when no window is open yet.
/// </summary>
public static class MessageBoxEx
{
    public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;
        return owner is { IsVisible: true }
            ? MessageBox.Show(owner, text, caption, button, icon)
            : MessageBox.Show(text, caption, button, icon);
    }
}
