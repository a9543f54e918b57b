using System.Runtime.InteropServices;

namespace PrireTra.Desktop.Services;

/// <summary>
/// Tones synthesised in code: the ringback and ringtone WAV files handed to the engine, and key
/// tones played through the Windows sound player.
/// </summary>
public static class DesktopTonePlayer
{
    private const int SampleRate = 8000;
    private const uint SndAsync = 0x0001, SndNoDefault = 0x0002, SndMemory = 0x0004;
    private static readonly Dictionary<char, (double Low, double High)> DtmfPairs = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477),
    };
    // PlaySound reads an asynchronous memory sound while it plays, so the last one is kept alive.
    private static byte[]? _playing;

    [DllImport("winmm.dll")]
    private static extern bool PlaySound(byte[] sound, nint module, uint flags);

    /// <summary>425 Hz, one second on and four off.</summary>
    public static string? EnsureRingbackFile() => EnsureFile("ringback.wav", [(425, 0, 1.0), (0, 0, 4.0)]);

    /// <summary>Two short 440/480 Hz bursts, then a pause.</summary>
    public static string? EnsureRingtoneFile() => EnsureFile("ringtone.wav", [(440, 480, 0.4), (0, 0, 0.2), (440, 480, 0.4), (0, 0, 2.0)]);

    public static bool TryPlayDtmf(char digit)
    {
        if (!OperatingSystem.IsWindows() || !DtmfPairs.TryGetValue(digit, out var pair)) return false;
        try
        {
            var sound = Wave([(pair.Low, pair.High, 0.12)]);
            _playing = sound;
            return PlaySound(sound, 0, SndAsync | SndMemory | SndNoDefault);
        }
        catch { return false; }
    }

    private static string? EnsureFile(string name, (double First, double Second, double Seconds)[] segments)
    {
        try
        {
            var path = DataDirectory.File(name);
            if (!File.Exists(path)) File.WriteAllBytes(path, Wave(segments));
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// 16-bit mono PCM: each segment sums its one or two frequencies (0 for none) for its length.
    /// </summary>
    private static byte[] Wave((double First, double Second, double Seconds)[] segments)
    {
        var samples = new List<short>();
        foreach (var (first, second, seconds) in segments)
        {
            var count = (int)(seconds * SampleRate);
            for (var i = 0; i < count; i++)
            {
                var t = (double)i / SampleRate;
                var value = (first > 0 ? Math.Sin(2 * Math.PI * first * t) : 0) + (second > 0 ? Math.Sin(2 * Math.PI * second * t) : 0);
                samples.Add((short)(value * 0.35 * short.MaxValue / 2));
            }
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + samples.Count * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Count * 2);
        foreach (var sample in samples) writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}
