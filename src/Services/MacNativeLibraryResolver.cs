using System.Reflection;
using System.Runtime.InteropServices;
using Linphone;

namespace PrireTra.Desktop.Services;

/// <summary>
/// Keeps the native SIP stack inside its own bundle. The Linphone libraries are
/// loaded from the app bundle's Frameworks folder, trying the Versions/A, Versions/1
/// and Versions/Current directory of each framework in turn.
/// </summary>
internal static class MacNativeLibraryResolver
{
    private static int _configured;

    public static void Configure()
    {
        // Runs at most once per process and only on macOS; the Interlocked exchange lets
        // concurrent callers race without registering the resolver twice.
        if (!OperatingSystem.IsMacOS() || Interlocked.Exchange(ref _configured, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(typeof(LinphoneWrapper).Assembly, Resolve);
    }

    private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        var framework = libraryName switch
        {
            "liblinphone" => "linphone",
            "mediastreamer2" => "mediastreamer2",
            "bctoolbox" => "bctoolbox",
            "belle-sip" => "belle-sip",
            _ => null
        };
        // Returning zero hands unknown names back to the default probing.
        if (framework == null) return IntPtr.Zero;
        // Frameworks sits beside the executable's folder inside the bundle, so the path is
        // resolved relative to AppContext.BaseDirectory.
        var frameworks = Path.Combine(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Frameworks")), framework + ".framework", "Versions");
        foreach (var version in new[] { "A", "1", "Current" })
        {
            var path = Path.Combine(frameworks, version, framework);
            // The first version directory that both exists and loads wins; if all fail, default
            // probing takes over.
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle)) return handle;
        }
        return IntPtr.Zero;
    }
}
