using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

/// <summary>The shell's stock icons (small size) for drives, folders and files, loaded once.</summary>
public static class IconHelper
{
    private const uint SIID_DOCNOASSOC = 0;
    private const uint SIID_FOLDER = 3;
    private const uint SIID_DRIVEFIXED = 8;
    private const uint SHGSI_ICON = 0x000000100;
    private const uint SHGSI_SMALLICON = 0x000000001;

    private static readonly Dictionary<uint, ImageSource?> Cache = new();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHSTOCKICONINFO
    {
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysIconIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPath;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public static ImageSource? GetDefaultDriveIcon() => GetStockIcon(SIID_DRIVEFIXED);

    public static ImageSource? GetDefaultFolderIcon() => GetStockIcon(SIID_FOLDER);

    public static ImageSource? GetDefaultFileIcon() => GetStockIcon(SIID_DOCNOASSOC);

    private static ImageSource? GetStockIcon(uint id)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            ImageSource? image = null;
            var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
            if (SHGetStockIconInfo(id, SHGSI_ICON | SHGSI_SMALLICON, ref info) == 0 && info.hIcon != IntPtr.Zero)
            {
                try
                {
                    var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bitmap.Freeze();
                    image = bitmap;
                }
                finally
                {
                    DestroyIcon(info.hIcon);
                }
            }

            Cache[id] = image;
            return image;
        }
    }
}
