using System.Runtime.InteropServices;

namespace ObvoLia.App.Services;

/// <summary>One display as it runs now: its GDI device name, resolution, current refresh rate and the
/// highest rate the panel offers at that resolution.</summary>
public sealed record DisplayMode(string Device, int Width, int Height, int CurrentHz, int MaxHz, bool Primary);

/// <summary>
/// Reads each desktop display's current mode and the modes its driver lists
/// (EnumDisplayDevices / EnumDisplaySettings), and sets a display to its highest refresh rate
/// (ChangeDisplaySettingsEx, saved to the registry so it survives a restart).
/// </summary>
public static class DisplayService
{
    public static IReadOnlyList<DisplayMode> Enumerate()
    {
        var list = new List<DisplayMode>();
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
        {
            // Adapters' outputs with no monitor on the desktop have no mode worth reading.
            if ((dd.StateFlags & AttachedToDesktop) == 0) continue;
            var cur = NewMode();
            if (!EnumDisplaySettings(dd.DeviceName, EnumCurrentSettings, ref cur)) continue;
            // Only modes at the current resolution and colour depth count, so the maximum is one
            // the panel can run without changing anything else; interlaced modes are left out.
            int max = cur.dmDisplayFrequency;
            var m = NewMode();
            for (int j = 0; EnumDisplaySettings(dd.DeviceName, j, ref m); j++)
                if (m.dmPelsWidth == cur.dmPelsWidth && m.dmPelsHeight == cur.dmPelsHeight
                    && m.dmBitsPerPel == cur.dmBitsPerPel && (m.dmDisplayFlags & Interlaced) == 0)
                    max = Math.Max(max, m.dmDisplayFrequency);
            list.Add(new DisplayMode(dd.DeviceName, cur.dmPelsWidth, cur.dmPelsHeight, cur.dmDisplayFrequency, max,
                (dd.StateFlags & PrimaryDevice) != 0));
        }
        return list;
    }

    /// <summary>Sets the display to its highest refresh rate at its current resolution; true when
    /// Windows accepted the mode.</summary>
    public static bool SetMaxRefresh(DisplayMode d)
    {
        var m = NewMode();
        if (!EnumDisplaySettings(d.Device, EnumCurrentSettings, ref m)) return false;
        m.dmDisplayFrequency = d.MaxHz;
        m.dmFields = DmDisplayFrequency;
        return ChangeDisplaySettingsEx(d.Device, ref m, IntPtr.Zero, CdsUpdateRegistry, IntPtr.Zero) == DispChangeSuccessful;
    }

    private static DEVMODE NewMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    private const int EnumCurrentSettings = -1;
    private const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4;
    private const int Interlaced = 0x2;
    private const int DmDisplayFrequency = 0x400000;
    private const uint CdsUpdateRegistry = 0x1;
    private const int DispChangeSuccessful = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW, display branch of its unions.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int modeNum, ref DEVMODE mode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE mode, IntPtr hwnd, uint flags, IntPtr param);
}
