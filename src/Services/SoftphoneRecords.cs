namespace PrireTra.Desktop.Services;

/// <summary>
/// Transport is "udp", "tcp" or "tls"; a missing or unknown one falls back on UseTls.
/// </summary>
public sealed record SipCredentials(string Server, string Username, string Password, bool UseTls, string DisplayName, string? Transport);

public sealed record SoftphoneSnapshot(
    DesktopRegistrationState Registration,
    DesktopCallState Call,
    string Status,
    string RemoteName,
    string RemoteNumber,
    bool HasVideo,
    bool IsIncoming,
    bool IsMuted,
    bool IsHeld,
    bool IsRecording,
    bool IsDoNotDisturb,
    string LocalAccountId,
    string LocalAccountLabel);
