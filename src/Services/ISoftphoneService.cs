/*
 * Declares the desktop softphone contract: SIP registration and account selection, call control,
 * audio and video device setup, and tone settings. Listeners learn of changes through two events,
 * and the two enums give registration and call progress.
 */
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Services;

public enum DesktopRegistrationState
{
    Offline,
    Connecting,
    Online,
    Failed
}

/// <summary>
/// Paused and Ended are values distinct from Idle, so a listener can tell a held or finished call
/// from having no call at all.
/// </summary>
public enum DesktopCallState
{
    Idle,
    Outgoing,
    Ringing,
    Connected,
    Paused,
    Ended,
    Failed
}

/// <summary>
/// Because the contract extends IDisposable, whoever creates the service is responsible for
/// disposing it.
/// </summary>
public interface ISoftphoneService : IDisposable
{
    /// <summary>
    /// The event argument has the same type as Snapshot, so handlers receive the same kind of state
    /// object that the property returns.
    /// </summary>
    event EventHandler<SoftphoneSnapshot>? StateChanged;
    event EventHandler<IReadOnlyList<SipAccountStatus>>? AccountsChanged;
    SoftphoneSnapshot Snapshot { get; }
    IReadOnlyList<SipAccountStatus> Accounts { get; }
    string ActiveAccountId { get; }
    IReadOnlyList<AudioEndpoint> AudioDevices { get; }
    void Initialize();
    Task RegisterAsync(SipCredentials credentials, CancellationToken cancellationToken = default);
    Task ConfigureAccountsAsync(IReadOnlyList<SipAccountProfile> accounts, string? activeAccountId, CancellationToken cancellationToken = default);
    void SelectAccount(string? accountId);
    void Disconnect();
    void Call(string destination, bool video);
    void Answer(bool video);
    void Decline();
    void Hangup();
    void ToggleMute();
    void ToggleHold();
    void SetSpeakerVolume(double percent);
    void SetMicrophoneVolume(double percent);
    void SetDoNotDisturb(bool enabled);
    void StartConference();
    void InviteToConference(string destination);
    void Transfer(string destination);
    string ToggleRecording();
    AudioTelemetry GetAudioTelemetry();
    /// <summary>
    /// Both arguments are native window handles passed as IntPtr, one for remote video and one for
    /// the local preview.
    /// </summary>
    void SetVideoWindows(IntPtr remoteWindow, IntPtr previewWindow);
    void SetVideoHostWindow(IntPtr hostWindow, int toolbarHeight);
    void SetKeyTonesEnabled(bool enabled);
    void SetRingbackEnabled(bool enabled);
    void SetIncomingRingtoneEnabled(bool enabled);
    void PlayKeyTone(char digit);
    void SendDtmf(char digit);
    void ReloadAudioDevices();
    void SelectInput(string id);
    void SelectOutput(string id);
}
