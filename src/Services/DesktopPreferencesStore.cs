using System.Text.Json;

namespace PrireTra.Desktop.Services;

public sealed record DesktopPreferences(
    double SpeakerVolume,
    double MicrophoneVolume,
    bool KeyTonesEnabled,
    bool RingbackEnabled,
    bool IncomingRingtoneEnabled,
    string? InputDeviceId,
    string? OutputDeviceId,
    bool StartWithSystem,
    bool DoNotDisturb);

public static class DesktopPreferencesStore
{
    private static readonly DesktopPreferences Defaults = new(85, 85, true, true, true, null, null, true, false);

    /// <summary>
    /// The view model's own defaults when nothing was saved or the file can't be read.
    /// </summary>
    public static DesktopPreferences Load()
    {
        try
        {
            var path = DataDirectory.File("preferences.json");
            return File.Exists(path) ? JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(path)) ?? Defaults : Defaults;
        }
        catch { return Defaults; }
    }

    public static void Save(DesktopPreferences preferences)
    {
        try { File.WriteAllText(DataDirectory.File("preferences.json"), JsonSerializer.Serialize(preferences)); }
        catch { }
    }
}
