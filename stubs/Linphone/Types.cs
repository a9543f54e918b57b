// Stand-in for the Linphone SDK's C# wrapper (namespace Linphone), which no registry serves.
// This file: the factory, logging, configuration and the plain value types the program uses.
// Media, devices and video are plain stand-ins: no RTP, sound or camera.

namespace Linphone;

public static class LinphoneWrapper
{
    /// <summary>The stand-in hands no strings to native code, so there is nothing to switch.</summary>
    public static void forceUtf8() { }
}

[Flags]
public enum LogLevel { Debug = 1, Trace = 2, Message = 4, Warning = 8, Error = 16, Fatal = 32 }
public enum RegistrationState { None, Progress, Ok, Cleared, Failed, Refreshing }
public enum CallState
{
    Idle, IncomingReceived, OutgoingInit, OutgoingProgress, OutgoingRinging, OutgoingEarlyMedia, Connected,
    StreamsRunning, Pausing, Paused, Resuming, Error, End, PausedByRemote, IncomingEarlyMedia, Updating, Released,
}
public enum Reason { None, NoResponse, Forbidden, Declined, NotFound, NotAnswered, Busy, Unauthorized, Unknown }
public enum MediaDirection { Inactive, SendOnly, RecvOnly, SendRecv }
public enum MediaEncryption { None, Srtp }
public enum TransportType { Udp, Tcp, Tls }
[Flags]
public enum AudioDeviceCapabilities { CapabilityRecord = 1, CapabilityPlay = 2 }
public enum AudioDeviceType { Microphone, Speaker }

public sealed class Factory
{
    public static Factory Instance { get; } = new();

    /// <summary>
    /// The two paths and the system context are ignored, so every call gets a fresh core with
    /// default settings, whereas the SDK's CreateCore reads its configuration from those files.
    /// </summary>
    public Core CreateCore(string? configPath, string? factoryConfigPath, nint systemContext) => new();

    /// <summary>
    /// The userid and ha1 arguments are dropped and a null password becomes an empty string, while
    /// the SDK's AuthInfo keeps the userid and ha1 it is given.
    /// </summary>
    public AuthInfo CreateAuthInfo(string username, string? userid, string? passwd, string? ha1, string? realm, string? domain) =>
        new(username, passwd ?? string.Empty, realm, domain);

    /// <summary>Null when the text is no sip: or sips: address.</summary>
    public Address? CreateAddress(string address) => Address.Parse(address);
}

public sealed class LoggingServiceListener
{
    public Action<LoggingService, string, LogLevel, string>? OnLogMessageWritten { get; set; }
}

/// <summary>Its listener receives each SIP message the stand-in sends and receives.</summary>
public sealed class LoggingService
{
    public static LoggingService Instance { get; } = new();
    public uint LogLevelMask { get; set; }
    public LoggingServiceListener Listener { get; } = new();

    internal void Write(string domain, LogLevel level, string message)
    {
        if ((LogLevelMask & (uint)level) != 0) Listener.OnLogMessageWritten?.Invoke(this, domain, level, message);
    }
}

public sealed class Config
{
    private readonly Dictionary<string, bool> _values = [];

    /// <summary>
    /// Values are only held in memory and nothing in this class reads them back, unlike the SDK's
    /// Config, which stores them in its configuration and offers getters for them.
    /// </summary>
    public void SetBool(string section, string key, bool value) => _values[section + "/" + key] = value;
}

public sealed class VideoActivationPolicy
{
    public bool AutomaticallyAccept { get; set; }
    public bool AutomaticallyInitiate { get; set; }
    public MediaDirection AutomaticallyAcceptDirection { get; set; }

    internal VideoActivationPolicy Copy() => (VideoActivationPolicy)MemberwiseClone();
}

public sealed class PayloadType(string mimeType, int number, int clockRate, string? recvFmtp = null)
{
    private bool _enabled = true;
    public string MimeType { get; } = mimeType;
    public int Number { get; } = number;
    internal int ClockRate { get; } = clockRate;
    public string? RecvFmtp { get; set; } = recvFmtp;
    public string? SendFmtp { get; set; }

    public int Enable(bool enabled)
    {
        _enabled = enabled;
        return 0;
    }

    public bool Enabled() => _enabled;
}

/// <summary>A stand-in device: one microphone and one speaker exist, and neither makes sound.</summary>
public sealed class AudioDevice(string name, AudioDeviceType type, AudioDeviceCapabilities capabilities)
{
    public string DeviceName { get; } = name;
    /// <summary>
    /// A fixed driver name for every device; the SDK reports the name of the audio driver behind
    /// the device.
    /// </summary>
    public string DriverName => "stand-in";
    public AudioDeviceType Type { get; } = type;
    public bool UseForRinging { get; set; }

    public bool HasCapability(AudioDeviceCapabilities capability) => capabilities.HasFlag(capability);
}

/// <summary>No RTP flows, so every figure reads zero.</summary>
public sealed class CallStats
{
    public float RoundTripDelay => 0;
    public float DownloadBandwidth => 0;
    public float UploadBandwidth => 0;
    public float EstimatedDownloadBandwidth => 0;
    public float JitterBufferSizeMs => 0;
    public long LatePacketsCumulativeNumber => 0;
    public float LocalLossRate => 0;
    public float ReceiverLossRate => 0;
    public float SenderLossRate => 0;
    public float ReceiverInterarrivalJitter => 0;
    public long RtpDiscarded => 0;
    public long RtpCumPacketLoss => 0;
    public long RtpPacketRecv => 0;
    public long RtpPacketSent => 0;
}

public sealed class AuthInfo(string username, string password, string? realm, string? domain)
{
    internal string Username { get; } = username;
    internal string Password { get; } = password;
    internal string? Realm { get; } = realm;
    internal string? Domain { get; } = domain;
}

/// <summary>A SIP address: display name, user, host, port and URI parameters such as transport.</summary>
public sealed class Address
{
    public string? DisplayName { get; set; }
    internal string Scheme { get; private set; } = "sip";
    public string? Username { get; private set; }
    public string Domain { get; private set; } = string.Empty;
    internal int Port { get; private set; }
    internal string UriParameters { get; private set; } = string.Empty;

    public TransportType Transport
    {
        get => SipMessage.Param(">" + UriParameters, "transport")?.ToLowerInvariant() switch
        {
            "tcp" => TransportType.Tcp,
            "tls" => TransportType.Tls,
            _ => Scheme == "sips" ? TransportType.Tls : TransportType.Udp,
        };
        set => UriParameters = string.Concat(UriParameters.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith("transport=", StringComparison.OrdinalIgnoreCase))
            .Append("transport=" + value.ToString().ToLowerInvariant())
            .Select(p => ";" + p));
    }

    internal string Uri => BareUri + UriParameters;

    /// <summary>The URI without its parameters, as an address of record.</summary>
    internal string BareUri => $"{Scheme}:{(Username is null ? string.Empty : Username + "@")}{Domain}{(Port > 0 ? ":" + Port : string.Empty)}";

    internal string AsString() => string.IsNullOrEmpty(DisplayName) ? $"<{Uri}>" : $"\"{DisplayName}\" <{Uri}>";

    public override string ToString() => AsString();

    /// <summary>Reads name-addr ("Name" &lt;sip:u@h&gt;) or addr-spec (sip:u@h) text; header parameters are dropped.</summary>
    internal static Address? Parse(string text)
    {
        text = text.Trim();
        string? display = null;
        string uri;
        var open = text.IndexOf('<');
        if (open >= 0)
        {
            var close = text.IndexOf('>', open);
            if (close < 0) return null;
            display = text[..open].Trim().Trim('"');
            uri = text[(open + 1)..close];
        }
        else
        {
            // In addr-spec form the parameters after the URI belong to the header; transport is kept.
            var semi = text.IndexOf(';');
            uri = semi < 0 ? text : text[..semi] + string.Concat(text[semi..].Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.StartsWith("transport=", StringComparison.OrdinalIgnoreCase)).Select(p => ";" + p));
        }
        var colon = uri.IndexOf(':');
        if (colon < 0) return null;
        var scheme = uri[..colon].ToLowerInvariant();
        if (scheme is not ("sip" or "sips")) return null;
        var rest = uri[(colon + 1)..];
        var paramStart = rest.IndexOf(';');
        var uriParameters = paramStart < 0 ? string.Empty : rest[paramStart..];
        if (paramStart >= 0) rest = rest[..paramStart];
        rest = rest.Split('?')[0];
        var at = rest.LastIndexOf('@');
        var user = at < 0 ? null : rest[..at];
        var hostPort = at < 0 ? rest : rest[(at + 1)..];
        var port = 0;
        string host;
        if (hostPort.StartsWith('['))
        {
            var end = hostPort.IndexOf(']');
            if (end < 0) return null;
            host = hostPort[..(end + 1)];
            if (end + 2 < hostPort.Length && !int.TryParse(hostPort[(end + 2)..], out port)) return null;
        }
        else
        {
            var portColon = hostPort.LastIndexOf(':');
            host = portColon < 0 ? hostPort : hostPort[..portColon];
            if (portColon >= 0 && !int.TryParse(hostPort[(portColon + 1)..], out port)) return null;
        }
        if (host.Length == 0) return null;
        return new Address
        {
            DisplayName = string.IsNullOrEmpty(display) ? null : display,
            Scheme = scheme,
            Username = string.IsNullOrEmpty(user) ? null : System.Uri.UnescapeDataString(user),
            Domain = host,
            Port = port,
            UriParameters = uriParameters,
        };
    }

    internal Address Clone() => (Address)MemberwiseClone();
}

public sealed class AccountParams
{
    public Address? IdentityAddress { get; set; }
    public Address? ServerAddress { get; set; }
    public bool RegisterEnabled { get; set; }
}

public sealed class CallParams
{
    public Account? Account { get; set; }
    public bool VideoEnabled { get; set; }
    public bool CameraEnabled { get; set; }
    public MediaDirection VideoDirection { get; set; } = MediaDirection.SendRecv;
    public MediaEncryption MediaEncryption { get; set; }
    public string? RecordFile { get; set; }
    public PayloadType? UsedVideoPayloadType { get; internal set; }

    internal CallParams Copy() => (CallParams)MemberwiseClone();
}
