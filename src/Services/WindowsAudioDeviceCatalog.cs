using System.Runtime.InteropServices;
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Services;

/// <summary>
/// The machine's active audio inputs and outputs from the Windows multimedia API; an empty list
/// elsewhere.
/// </summary>
public static class WindowsAudioDeviceCatalog
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceCaps
    {
        public ushort Manufacturer;
        public ushort Product;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
        public uint Support;
    }

    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveInGetDevCapsW(nuint device, ref DeviceCaps caps, uint size);
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint waveOutGetDevCapsW(nuint device, ref DeviceCaps caps, uint size);

    public static IReadOnlyList<AudioEndpoint> GetActiveEndpoints()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var endpoints = new List<AudioEndpoint>();
        try
        {
            // The input caps have no Support field, so a larger size is harmless for them.
            var size = (uint)Marshal.SizeOf<DeviceCaps>();
            for (uint i = 0, n = waveInGetNumDevs(); i < n; i++)
            {
                var caps = new DeviceCaps();
                if (waveInGetDevCapsW(i, ref caps, size) == 0) endpoints.Add(new AudioEndpoint("wavein:" + caps.Name, caps.Name, true, false));
            }
            for (uint i = 0, n = waveOutGetNumDevs(); i < n; i++)
            {
                var caps = new DeviceCaps();
                if (waveOutGetDevCapsW(i, ref caps, size) == 0) endpoints.Add(new AudioEndpoint("waveout:" + caps.Name, caps.Name, false, true));
            }
        }
        catch { }
        return endpoints;
    }
}
