using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>Window helpers.</summary>
public static class WindowEx
{
    /// <summary>
    /// Opens the window centred on its owner; a window without owner gets the application's main
    /// window as owner when that is shown, else it opens centred on the screen.
    /// </summary>
    public static void CenterWindow(this Window window)
    {
        if (window.Owner == null)
        {
            var main = Application.Current?.MainWindow;
            if (main != null && !ReferenceEquals(main, window) && main.IsVisible)
            {
                window.Owner = main;
            }
        }

        window.WindowStartupLocation = window.Owner != null
            ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;
    }
}
