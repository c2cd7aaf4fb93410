using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MelsaRa.ShellConfig.Lib
{
    /// <summary>
    /// The display modes of the primary screen. The optimal mode is the largest resolution offered.
    /// </summary>
    public class Screen : Base
    {
        public class ScreenDefinition
        {
            public int Width { get; set; }

            public int Height { get; set; }

            public int DisplayFrequency { get; set; }

            public int BitsPerPixel { get; set; }

            /// <summary>True for the mode in use.</summary>
            public bool ActiveSetting { get; set; }
        }

        /// <summary>True when the screen runs at the optimal resolution.</summary>
        public bool OptimalSettings { get; private set; }

        /// <summary>The modes offered, largest first.</summary>
        public List<ScreenDefinition> ScreenList { get; private set; } = new List<ScreenDefinition>();

        private const int EnumCurrentSettings = -1;
        private const int DmBitsPerPel = 0x40000;
        private const int DmPelsWidth = 0x80000;
        private const int DmPelsHeight = 0x100000;
        private const int DmDisplayFrequency = 0x400000;
        private const int CdsUpdateRegistry = 0x1;
        private const int CdsGlobal = 0x8;
        private const int DispChangeSuccessful = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string? lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsW(ref DEVMODE lpDevMode, int dwFlags);

        public override void Scan()
        {
            DEVMODE current = NewDevMode();
            EnumDisplaySettingsW(null, EnumCurrentSettings, ref current);

            List<ScreenDefinition> modes = new List<ScreenDefinition>();
            DEVMODE mode = NewDevMode();
            for (int modeNumber = 0; EnumDisplaySettingsW(null, modeNumber, ref mode); modeNumber++)
            {
                if (!modes.Any(known => known.Width == mode.dmPelsWidth && known.Height == mode.dmPelsHeight && known.DisplayFrequency == mode.dmDisplayFrequency && known.BitsPerPixel == mode.dmBitsPerPel))
                {
                    modes.Add(new ScreenDefinition
                    {
                        Width = mode.dmPelsWidth,
                        Height = mode.dmPelsHeight,
                        DisplayFrequency = mode.dmDisplayFrequency,
                        BitsPerPixel = mode.dmBitsPerPel,
                        ActiveSetting = mode.dmPelsWidth == current.dmPelsWidth && mode.dmPelsHeight == current.dmPelsHeight
                            && mode.dmDisplayFrequency == current.dmDisplayFrequency && mode.dmBitsPerPel == current.dmBitsPerPel,
                    });
                }
            }

            ScreenList = modes.OrderByDescending(known => known.Width * known.Height).ThenByDescending(known => known.BitsPerPixel).ThenByDescending(known => known.DisplayFrequency).ToList();

            ScreenDefinition? optimal = ScreenList.FirstOrDefault();
            OptimalSettings = optimal == null || (optimal.Width == current.dmPelsWidth && optimal.Height == current.dmPelsHeight);
            _onFinished?.Invoke();
        }

        /// <summary>Switches to the mode for this session.</summary>
        public void TestVideoMode(ScreenDefinition screenDefinition)
        {
            Change(screenDefinition, 0);
        }

        /// <summary>Switches to the mode and stores it as the screen's setting.</summary>
        public void SaveVideoMode(ScreenDefinition screenDefinition)
        {
            Change(screenDefinition, CdsUpdateRegistry | CdsGlobal);
        }

        private static void Change(ScreenDefinition screenDefinition, int flags)
        {
            DEVMODE mode = NewDevMode();
            mode.dmPelsWidth = screenDefinition.Width;
            mode.dmPelsHeight = screenDefinition.Height;
            mode.dmBitsPerPel = screenDefinition.BitsPerPixel;
            mode.dmDisplayFrequency = screenDefinition.DisplayFrequency;
            mode.dmFields = DmPelsWidth | DmPelsHeight | DmBitsPerPel | (screenDefinition.DisplayFrequency != 0 ? DmDisplayFrequency : 0);

            int result = ChangeDisplaySettingsW(ref mode, flags);
            Diagnostics.Report(result == DispChangeSuccessful ? Diagnostics.Severity.Info : Diagnostics.Severity.Warning, nameof(Screen),
                $"Display mode {screenDefinition.Width}x{screenDefinition.Height}, {screenDefinition.BitsPerPixel} bit, {screenDefinition.DisplayFrequency} Hz: " + (result == DispChangeSuccessful ? "set" : "refused, DISP_CHANGE " + result));
        }

        private static DEVMODE NewDevMode()
        {
            DEVMODE mode = new DEVMODE { dmDeviceName = string.Empty, dmFormName = string.Empty };
            mode.dmSize = (short)Marshal.SizeOf<DEVMODE>();
            return mode;
        }
    }
}
