using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MelsaRa.ShellConfig.WinApp
{
    /// <summary>
    /// Full-screen background window during the startup: shows the desktop wallpaper of the recovery
    /// environment (HKCU\Control Panel\Desktop, Wallpaper; Windows PE's winpe.jpg without it).
    /// </summary>
    public class WallpaperHost : Window
    {
        public WallpaperHost()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            ShowInTaskbar = false;
            ShowActivated = false;
            Background = System.Windows.Media.Brushes.Black;

            string wallpaper = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "Wallpaper", null) as string;
            if (string.IsNullOrEmpty(wallpaper) || !File.Exists(wallpaper))
            {
                wallpaper = Path.Combine(Environment.SystemDirectory, "winpe.jpg");
            }

            try
            {
                if (File.Exists(wallpaper))
                {
                    Background = new ImageBrush(new BitmapImage(new Uri(wallpaper))) { Stretch = Stretch.UniformToFill };
                }
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Debug("Wallpaper not shown: " + ex.Message);
            }
        }
    }
}
