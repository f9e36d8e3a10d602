using System.Runtime.InteropServices;

namespace Obderel.Core.Platform;

/// <summary>
/// IDisplayManager over user32's display settings. Nothing native is touched until a method is
/// called, so every SystemContext can build one.
/// </summary>
public sealed class WindowsDisplayManager : IDisplayManager
{
    private const int EnumCurrentSettings = -1;
    private const uint AttachedToDesktop = 0x1;
    private const uint PrimaryDevice = 0x4;
    private const uint DmBitsPerPel = 0x40000, DmPelsWidth = 0x80000, DmPelsHeight = 0x100000, DmDisplayFrequency = 0x400000;
    private const uint CdsUpdateRegistry = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW in its display layout.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string device, int mode, ref DevMode devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string device, ref DevMode devMode, nint hwnd, uint flags, nint param);

    public IReadOnlyList<DisplayInfo> List()
    {
        try
        {
            var displays = new List<DisplayInfo>();
            var adapter = NewDevice();
            for (uint i = 0; EnumDisplayDevicesW(null, i, ref adapter, 0); i++, adapter = NewDevice())
            {
                if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
                if (Read(adapter.DeviceName, EnumCurrentSettings) is not { } current) continue;

                var modes = new List<DisplayMode>();
                for (int m = 0; Read(adapter.DeviceName, m) is { } mode; m++) modes.Add(mode);

                // The fastest mode keeps the current resolution; the picture's size never changes.
                var fastest = modes.Where(m => m.Width == current.Width && m.Height == current.Height)
                    .Append(current).MaxBy(m => m.RefreshHz)!;
                // A faster mode at a lower resolution is only reported, the same shape first.
                var lower = modes
                    .Where(m => m.Width * m.Height < current.Width * current.Height && m.RefreshHz > fastest.RefreshHz)
                    .OrderByDescending(m => m.SameShapeAs(current))
                    .ThenByDescending(m => m.RefreshHz)
                    .ThenByDescending(m => m.Width * m.Height)
                    .FirstOrDefault();

                var monitor = NewDevice();
                var name = EnumDisplayDevicesW(adapter.DeviceName, 0, ref monitor, 0) && monitor.DeviceString.Length > 0
                    ? monitor.DeviceString : adapter.DeviceString;
                displays.Add(new DisplayInfo(adapter.DeviceName, $"Display {displays.Count + 1} ({name})", current, fastest,
                    (adapter.StateFlags & PrimaryDevice) != 0, lower));
            }
            return displays;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Not Windows, or no desktop to ask: no displays can be read.
            return [];
        }
    }

    public void SetMode(string deviceName, DisplayMode mode)
    {
        var devMode = NewMode();
        if (!EnumDisplaySettingsW(deviceName, EnumCurrentSettings, ref devMode))
            throw new InvalidOperationException($"{deviceName} is no longer connected.");
        devMode.PelsWidth = (uint)mode.Width;
        devMode.PelsHeight = (uint)mode.Height;
        devMode.BitsPerPel = (uint)mode.BitsPerPixel;
        devMode.DisplayFrequency = (uint)mode.RefreshHz;
        devMode.Fields = DmBitsPerPel | DmPelsWidth | DmPelsHeight | DmDisplayFrequency;
        // CDS_UPDATEREGISTRY keeps the mode after a restart, the same as choosing it in Settings.
        int rc = ChangeDisplaySettingsExW(deviceName, ref devMode, 0, CdsUpdateRegistry, 0);
        if (rc != 0)
            throw new InvalidOperationException($"Windows refused {mode.Resolution} at {mode.RefreshHz} Hz (code {rc}).");
    }

    private static DisplayMode? Read(string device, int index)
    {
        var devMode = NewMode();
        return EnumDisplaySettingsW(device, index, ref devMode)
            ? new DisplayMode((int)devMode.PelsWidth, (int)devMode.PelsHeight, (int)devMode.DisplayFrequency, (int)devMode.BitsPerPel)
            : null;
    }

    private static DisplayDevice NewDevice() => new() { Cb = Marshal.SizeOf<DisplayDevice>() };

    private static DevMode NewMode() => new() { Size = (ushort)Marshal.SizeOf<DevMode>() };
}
