using System.Runtime.InteropServices;
using System.Text;

namespace PrireTra.Desktop.Services;

/// <summary>
/// Win32 helpers over the engine's native render windows: finding them among this process's
/// windows, docking them into the video window and keeping them in front. Off Windows no handle is
/// usable and every Try… returns false.
/// </summary>
internal static class WindowsNativeVideoWindow
{
    private const int GwlStyle = -16, GwlExStyle = -20;
    private const long WsChild = 0x40000000, WsPopup = 0x80000000, WsCaption = 0x00C00000, WsThickFrame = 0x00040000;
    private const long WsExToolWindow = 0x00000080, WsExAppWindow = 0x00040000;
    private const int SwHide = 0, SwShowNoActivate = 4;
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010, SwpFrameChanged = 0x0020, SwpShowWindow = 0x0040;
    private static readonly nint Topmost = -1, NotTopmost = -2, Top = 0;

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint window, StringBuilder name, int size);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint window, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint window, int index, nint value);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);

    public static bool IsUsable(nint window) =>
        OperatingSystem.IsWindows() && window != nint.Zero && window != -1 && IsWindow(window);

    /// <summary>
    /// The engine's render windows are this process's top-level windows that are neither Avalonia's
    /// nor the host: the largest is the remote video, the next the preview.
    /// </summary>
    public static bool TryFindRenderWindows(nint host, out nint remote, out nint preview)
    {
        remote = preview = nint.Zero;
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var process = (uint)Environment.ProcessId;
            var found = new List<(nint Window, long Area)>();
            EnumWindows((window, _) =>
            {
                GetWindowThreadProcessId(window, out var owner);
                var name = new StringBuilder(256);
                GetClassName(window, name, name.Capacity);
                if (owner == process && window != host && !name.ToString().StartsWith("Avalonia", StringComparison.OrdinalIgnoreCase) &&
                    GetWindowRect(window, out var rect))
                    found.Add((window, (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top)));
                return true;
            }, 0);
            var ordered = found.OrderByDescending(item => item.Area).Select(item => item.Window).ToArray();
            if (ordered.Length == 0) return false;
            remote = ordered[0];
            preview = ordered.Length > 1 ? ordered[1] : nint.Zero;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the core's own window when it is usable, else the largest render window, and shows it.
    /// </summary>
    public static bool TryFindAndConfigure(nint coreWindow, nint host, out nint selected)
    {
        selected = IsUsable(coreWindow) ? coreWindow : TryFindRenderWindows(host, out var remote, out _) ? remote : nint.Zero;
        if (!IsUsable(selected)) return false;
        ShowWindow(selected, SwShowNoActivate);
        return true;
    }

    /// <summary>Keeps the preview off the taskbar and shows it without taking focus.</summary>
    public static bool TryPreparePreview(nint preview)
    {
        if (!IsUsable(preview)) return false;
        try
        {
            SetWindowLongPtrW(preview, GwlExStyle, (nint)(((long)GetWindowLongPtrW(preview, GwlExStyle) | WsExToolWindow) & ~WsExAppWindow));
            return SetWindowPos(preview, Top, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpFrameChanged | SwpShowWindow);
        }
        catch { return false; }
    }

    /// <summary>Puts the preview in the lower right corner of the remote video window.</summary>
    public static bool TryAttachPreview(nint preview, nint video) => TryPlaceCorner(preview, video, 0);

    /// <summary>The remote video fills the host below its toolbar; the preview sits in a corner.</summary>
    public static bool TryDockIntoHost(nint video, nint preview, nint host, int toolbarHeight)
    {
        if (!IsUsable(video) || !IsUsable(host) || !GetClientRect(host, out var area)) return false;
        try
        {
            MakeChild(video, host);
            SetWindowPos(video, Top, 0, toolbarHeight, area.Right, Math.Max(1, area.Bottom - toolbarHeight), SwpNoActivate | SwpShowWindow);
            if (IsUsable(preview)) TryPlaceCorner(preview, host, toolbarHeight);
            return true;
        }
        catch { return false; }
    }

    public static bool TryPlacePreviewInHost(nint preview, nint host, int toolbarHeight) => TryPlaceCorner(preview, host, toolbarHeight);

    public static bool TryPromote(nint window) => TryPosition(window, Topmost);

    public static bool TryReleaseTopmost(nint window) => TryPosition(window, NotTopmost);

    public static bool TryHide(nint window)
    {
        if (!IsUsable(window)) return false;
        try { ShowWindow(window, SwHide); return true; }
        catch { return false; }
    }

    private static bool TryPosition(nint window, nint after)
    {
        if (!IsUsable(window)) return false;
        try { return SetWindowPos(window, after, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate); }
        catch { return false; }
    }

    /// <summary>A quarter of the parent's width, 4:3, 12 pixels from its lower right corner.</summary>
    private static bool TryPlaceCorner(nint preview, nint parent, int top)
    {
        if (!IsUsable(preview) || !IsUsable(parent) || !GetClientRect(parent, out var area)) return false;
        try
        {
            MakeChild(preview, parent);
            var width = Math.Max(120, area.Right / 4);
            var height = width * 3 / 4;
            var y = Math.Max(top, area.Bottom - height - 12);
            return SetWindowPos(preview, Top, Math.Max(0, area.Right - width - 12), y, width, height, SwpNoActivate | SwpShowWindow);
        }
        catch { return false; }
    }

    private static void MakeChild(nint window, nint parent)
    {
        var style = (long)GetWindowLongPtrW(window, GwlStyle);
        SetWindowLongPtrW(window, GwlStyle, (nint)((style | WsChild) & ~(WsPopup | WsCaption | WsThickFrame)));
        SetParent(window, parent);
    }
}
