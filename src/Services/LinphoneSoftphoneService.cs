/*
 * Turns a Linphone Core into the app's softphone. Initialize builds and tunes the core (logging,
 * audio and video settings, codecs, tones, listeners), starts it, and launches a background thread
 * that calls Iterate about every 20 ms while holding the shared _sync lock. Most public commands
 * take the same lock, act on the core, and publish an immutable SoftphoneSnapshot through
 * StateChanged and per-account SipAccountStatus lists through AccountsChanged. The core's
 * registration and call-state listeners fire inside Iterate; they update the account records and
 * the snapshot, and they drive video keyframe recovery and, on Windows, the discovery and docking
 * of the native video windows. Initialize must run before any method that goes through
 * RequireCore, and Dispose stops the loop but keeps the native objects referenced for the rest of
 * the process.
 */
using PrireTra.Desktop.Models;
using Linphone;

namespace PrireTra.Desktop.Services;

public sealed class LinphoneSoftphoneService : ISoftphoneService, IDisposable
{
    /// <summary>
    /// Monitor lock shared by the iterate loop and the commands, so the core is only driven by one
    /// thread at a time. Listener callbacks run inside Iterate and so already hold it. Because
    /// Monitor is reentrant, Call can hold it while WarmLocalVideoPreview calls Iterate itself.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by profile id with ordinal, case-sensitive comparison. Values are immutable records;
    /// RegistrationChanged swaps in a new record instead of mutating one.
    /// </summary>
    private readonly Dictionary<string, RuntimeAccount> _accounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Id of the selected account, or empty when there is none; in that case ActiveRuntime throws,
    /// so dialing and RequireOnlineCore fail.
    /// </summary>
    private string _activeAccountId = string.Empty;
    /// <summary>
    /// Account that owns the call in progress. It is set when dialing or when an incoming call is
    /// mapped, and cleared on failed invites, on Released with no calls left, and by ClearAccounts.
    /// </summary>
    private string _callAccountId = string.Empty;
    /// <summary>
    /// Null until Initialize finishes and again after Dispose; RequireCore throws while it is null.
    /// </summary>
    private Core? _core;
    private LoggingService? _loggingService;
    private Thread? _iterateThread;
    private CancellationTokenSource? _iterateCancellation;
    /// <summary>
    /// Static, so its references outlive this instance. Dispose adds the core, the accounts and the
    /// auth infos to it, and nothing ever removes them.
    /// </summary>
    private static readonly List<object> ShutdownKeepAlive = [];
    /// <summary>
    /// Starting state before any account is configured. Every later change replaces it with a
    /// `with` copy in Publish, so readers always hold a complete, unchanging value.
    /// </summary>
    private SoftphoneSnapshot _snapshot = new(
        DesktopRegistrationState.Offline,
        DesktopCallState.Idle,
        "Não configurado",
        string.Empty,
        string.Empty,
        false, false, false, false, false,
        false,
        "", "");
    /// <summary>
    /// Local mirrors of mute, hold, do-not-disturb and recording. The snapshot is rebuilt from them
    /// on every call-state change, and the mute, hold and recording flags are reset when the last
    /// call is released.
    /// </summary>
    private bool _muted;
    private bool _held;
    private bool _doNotDisturb;
    private bool _recording;
    /// <summary>
    /// Stops IterateLoop and makes a second Dispose a no-op.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Fixed H264 receive fmtp pieces. Initialize uses them when PRIRETRA_H264_COMPAT selects the
    /// compat profile, and ApplyRemoteH264Profile appends the parameter sets to a captured remote
    /// fmtp that carries this profile-level-id but no sprop-parameter-sets.
    /// </summary>
    private const string SaperxCifProfile = "profile-level-id=42C014";
    private const string SaperxCifParameterSets = "Z0LAFNwWCWwEQAAAAwBAAAAHg8UK4A==,aM4PLIA=";
    /// <summary>
    /// True while the current call wants video. It decides preview and window setup, the status
    /// text, and the hasVideo fallback, and it is cleared by StopVideoPresentation and by the final
    /// Released.
    /// </summary>
    private bool _videoRequestedForCurrentCall;
    /// <summary>
    /// Latched once per call, so the fact that a requested video call connected audio-only is
    /// logged a single time.
    /// </summary>
    private bool _videoUpgradeAttempted;
    /// <summary>
    /// Keyframe recovery runs from the first StreamsRunning with video until
    /// MarkFirstVideoFrameDecoded. The attempt counter caps the requests at six, and a MaxValue
    /// next-request time parks the schedule.
    /// </summary>
    private bool _videoRecoveryActive;
    private bool _videoFrameDecoded;
    private bool _videoMediaRecoveryAttempted;
    private int _videoVfuAttempts;
    private DateTimeOffset _nextVideoVfuRequestAt = DateTimeOffset.MaxValue;
    /// <summary>
    /// Throttles the video stats log in GetAudioTelemetry to at most one line per second.
    /// </summary>
    private DateTimeOffset _lastVideoStatsLog = DateTimeOffset.MinValue;
    /// <summary>
    /// Tone file paths prepared once in Initialize. They are kept so the SetRingbackEnabled and
    /// SetIncomingRingtoneEnabled setters can restore them after blanking the core's tone.
    /// </summary>
    private string? _ringbackPath;
    private string? _ringtonePath;
    /// <summary>
    /// Read and written without the lock; PlayKeyTone checks it before any core access.
    /// </summary>
    private bool _keyTonesEnabled = true;
    private bool _ringbackEnabled = true;
    private bool _incomingRingtoneEnabled = true;

    /// <summary>
    /// Native remote render window found on Windows. Zero means not yet found; it is reset on the
    /// final Released, and it is the window that gets docked, promoted or hidden.
    /// </summary>
    private nint _lastConfiguredVideoWindow = nint.Zero;
    /// <summary>
    /// Native self-preview window being placed. Unlike _nativePreviewWindowId it survives preview
    /// disable and is only cleared on the final Released.
    /// </summary>
    private nint _lastConfiguredPreviewWindow = nint.Zero;
    /// <summary>
    /// Preview window id that the core created on request. It is zeroed whenever preview is
    /// disabled, so the next enable asks the core for a new one.
    /// </summary>
    private nint _nativePreviewWindowId = nint.Zero;
    /// <summary>
    /// Host window supplied by the UI. When it is usable, the render windows are docked into it and
    /// never promoted topmost.
    /// </summary>
    private nint _videoHostWindow = nint.Zero;
    /// <summary>
    /// Starts at the video window's own toolbar height and is only replaced by positive values from
    /// SetVideoHostWindow.
    /// </summary>
    private int _videoHostToolbarHeight = Views.VideoCallWindow.ToolbarHeight;
    /// <summary>
    /// True from a successful conference invite until the second leg joins the conference or is
    /// released, leaving fewer than two calls.
    /// </summary>
    private bool _conferenceInvitePending;
    /// <summary>
    /// Deadline for keeping the remote render window promoted. It is set to 2 s after
    /// StreamsRunning with video, and MinValue disables promotion.
    /// </summary>
    private DateTimeOffset _videoWindowPromoteUntil = DateTimeOffset.MinValue;
    private bool _videoWindowPromoted;
    /// <summary>
    /// Last H264 fmtp containing profile-level-id that LogVideoSdpDetails saw in a logged SDP.
    /// Answer and the Connected state apply it, and it is cleared on the final Released.
    /// </summary>
    private string? _pendingRemoteH264Fmtp;

    /// <summary>
    /// Raised synchronously from Publish and PublishAccounts, often on the SIP iterate thread with
    /// _sync held, so a slow handler delays Iterate.
    /// </summary>
    public event EventHandler<SoftphoneSnapshot>? StateChanged;
    public event EventHandler<IReadOnlyList<SipAccountStatus>>? AccountsChanged;
    public IReadOnlyList<SipAccountStatus> Accounts { get; private set; } = [];
    public IReadOnlyList<AudioEndpoint> AudioDevices { get; private set; } = [];
    /// <summary>
    /// Read without the lock. Reference assignment is atomic, so a reader gets one whole snapshot,
    /// old or new.
    /// </summary>
    public SoftphoneSnapshot Snapshot => _snapshot;
    public string? ActiveAccountId => _activeAccountId;

    public void Initialize()
    {
        lock (_sync)
        {
            // A second Initialize returns at once, because _core is only set after the core has
            // been fully configured and started.
            if (_core is not null)
            {
                return;
            }

            WriteLog("INIT begin");
            MacNativeLibraryResolver.Configure();
            LinphoneWrapper.forceUtf8();
            WriteLog("INIT wrapper-ready");
            _loggingService = LoggingService.Instance;
            WriteLog("INIT logging-service-ready");
            // Lets every native log level through; the listener below decides what reaches the
            // file.
            _loggingService.LogLevelMask = (uint)(
                LogLevel.Debug | LogLevel.Trace | LogLevel.Message |
                LogLevel.Warning | LogLevel.Error | LogLevel.Fatal);
            WriteLog("INIT logging-level-ready");
            // Writes only messages mentioning ogl, video display or decoder to softphone.log, but
            // passes every message to LogVideoSdpDetails so it can capture SDP lines. Exceptions
            // are caught so a diagnostics failure never escapes into the native callback.
            _loggingService.Listener.OnLogMessageWritten =
                (_, domain, level, message) =>
                {
                    try
                    {
                        if (message.Contains("ogl", StringComparison.OrdinalIgnoreCase) ||
                            message.Contains("video display", StringComparison.OrdinalIgnoreCase) ||
                            message.Contains("decoder", StringComparison.OrdinalIgnoreCase))
                        {
                            WriteLog($"NATIVE {domain} {level}: {message.Trim()}");
                        }

                        LogVideoSdpDetails(domain, message);
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"VIDEO diagnostic-callback-error type={ex.GetType().Name} message={ex.Message}");
                    }
                };
            WriteLog("INIT logging-listener-ready");

            WriteLog("INIT core-create-begin");
            // No config file paths and no system context are given, so the core starts from
            // defaults and everything below is set explicitly.
            var core = Factory.Instance.CreateCore(null, null, nint.Zero);
            WriteLog("INIT core-created");
            // This reaches back over the already-open SIP dialog to ask the
            // current VoipNuvem/Saperx sender for a complete H264 key frame
            // without changing the networking/media stack.
            core.Config?.SetBool("sip", "vfu_with_info", true);
            WriteLog("VIDEO SIP-INFO keyframe requests enabled");
            // Audio processing for headsets and speakers: echo cancellation, noise suppression,
            // and an adaptive jitter buffer starting at 60 ms.
            core.EchoCancellationEnabled = true;
            core.NoiseSuppressionEnabled = true;
            core.AudioAdaptiveJittcompEnabled = true;
            core.AudioJittcomp = 60;
            // VoipNuvem controls the effective H264 framerate and provides the
            // SIP bitrate ceiling. Keep the only app-side adaptation off,
            // request down to 20 fps and shave the fixed receive buffer from
            // 60 ms to 50 ms for responsive two-way video.
            core.VideoAdaptiveJittcompEnabled = false;
            core.VideoJittcomp = 50;
            core.PreferredFramerate = 20;
            WriteLog($"VIDEO low-latency jittcomp={core.VideoJittcomp}ms adaptive={core.VideoAdaptiveJittcompEnabled} preferredFps={core.PreferredFramerate:0.#}");
            // RFC 2833 sends SendDtmf digits as RTP telephone events rather than in-band audio.
            core.CallToneIndicationsEnabled = true;
            core.UseRfc2833ForDtmf = true;
            // Display and capture are enabled core-wide, but preview stays off.
            // ConfigureLocalVideoPreview turns it on only for a video call and off again
            // afterwards.
            core.VideoDisplayEnabled = true;
            core.VideoCaptureEnabled = true;
            core.VideoSourceReuseEnabled = true;
            core.UsePreviewWindow(false);
            core.VideoPreviewEnabled = false;
            WriteLog("VIDEO camera source reuse enabled");
            if (OperatingSystem.IsWindows())
            {
                // Let Linphone/Mediastreamer create and configure the video
                // surfaces itself instead of receiving explicit DC/HWND values.
                core.NativeVideoWindowId = new IntPtr(-1);
            }
            // Video is never accepted or started automatically; Call and Answer build explicit
            // call params instead. The policy object is read, edited and set back on the core.
            var videoPolicy = core.VideoActivationPolicy;
            videoPolicy.AutomaticallyAccept = false;
            videoPolicy.AutomaticallyInitiate = false;
            videoPolicy.AutomaticallyAcceptDirection = MediaDirection.SendRecv;
            core.VideoActivationPolicy = videoPolicy;
            // Encryption is left optional here; SelectAccountCore and MediaEncryptionFor choose
            // SRTP or none per account.
            core.MediaEncryptionMandatory = false;
            core.PlaybackGainDb = 0f;
            // A blank path from DesktopTonePlayer leaves the core's default tone unchanged.
            _ringbackPath = DesktopTonePlayer.EnsureRingbackFile();
            _ringtonePath = DesktopTonePlayer.EnsureRingtoneFile();
            if (!string.IsNullOrWhiteSpace(_ringbackPath))
            {
                core.Ringback = _ringbackPath;
                WriteLog("TONE ringback-configured path=" + _ringbackPath);
            }
            if (!string.IsNullOrWhiteSpace(_ringtonePath))
            {
                core.Ring = _ringtonePath;
                WriteLog("TONE ringtone-configured path=" + _ringtonePath);
            }
            core.SetUserAgent("PrireTraDesktop", "1.0.30");
            // These listeners fire from Iterate, so they run on the iterate thread (or inside
            // WarmLocalVideoPreview) with _sync already held.
            core.Listener.OnAccountRegistrationStateChanged = RegistrationChanged;
            core.Listener.OnCallStateChanged = CallStateChanged;
            // A device list change rebuilds AudioDevices and republishes the current snapshot so
            // the UI re-reads the list.
            core.Listener.OnAudioDevicesListUpdated = _ =>
            {
                UpdateAudioDevices();
            };

            // Both overrides are read once at startup; changing them requires a new Initialize in
            // a new process.
            var codec = Environment.GetEnvironmentVariable("PRIRETRA_VIDEO_CODEC")?.Trim();
            var compat = Environment.GetEnvironmentVariable("PRIRETRA_H264_COMPAT")?.Trim();
            if (!string.IsNullOrWhiteSpace(codec))
            {
                WriteLog("VIDEO codec-override requested=" + codec);
            }
            if (!string.IsNullOrWhiteSpace(compat))
            {
                WriteLog("VIDEO h264-compat requested=" + compat);
            }

            // ToArray takes a copy of the payload list before each payload's fmtp and enabled
            // state are edited.
            foreach (var payload in core.VideoPayloadTypes.ToArray())
            {
                if (payload.MimeType.Equals("H264", StringComparison.OrdinalIgnoreCase))
                {
                    // With PRIRETRA_H264_COMPAT=SAPERX_CIF the H264 receive fmtp is replaced
                    // outright by the fixed profile, packetization mode and parameter sets.
                    if (compat?.Equals("SAPERX_CIF", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        payload.RecvFmtp = SaperxCifProfile +
                                           ";packetization-mode=1" +
                                           ";sprop-parameter-sets=" + SaperxCifParameterSets;
                    }
                    else if (payload.RecvFmtp?.Contains(
                                 "packetization-mode",
                                 StringComparison.OrdinalIgnoreCase) != true)
                    {
                        // Otherwise packetization-mode=1 is added unless already present: an empty
                        // fmtp becomes "packetization-mode=1", and "profile-level-id=X" becomes
                        // "profile-level-id=X;packetization-mode=1".
                        payload.RecvFmtp =
                            string.IsNullOrWhiteSpace(payload.RecvFmtp)
                                ? "packetization-mode=1"
                                : payload.RecvFmtp + ";packetization-mode=1";
                    }
                }

                // When PRIRETRA_VIDEO_CODEC is unset, every video payload is enabled. When set,
                // only the payload whose MIME type matches (case-insensitive) is enabled and all
                // others are disabled. Example: VP8 leaves only VP8.
                var enabled =
                    string.IsNullOrWhiteSpace(codec) ||
                    payload.MimeType.Equals(codec, StringComparison.OrdinalIgnoreCase);
                // The enable result is only logged; a payload that refuses to change is not
                // retried.
                var result = payload.Enable(enabled);
                WriteLog(
                    $"VIDEO codec name={payload.MimeType} number={payload.Number} " +
                    $"recvFmtp={payload.RecvFmtp ?? ""} sendFmtp={payload.SendFmtp ?? ""} " +
                    $"requestedEnabled={enabled} result={result}");
            }

            // Codec and media settings are applied before Start so the started core uses them from
            // the first call.
            core.Start();
            WriteLog("INIT core-started");

            var capabilities = core.VideoPayloadTypes
                .Select(payload => $"{payload.MimeType}:{payload.Enabled()}")
                .ToArray();
            var devices = core.VideoDevicesList.ToArray();
            WriteLog($"VIDEO capability codecs=[{string.Join(',', capabilities)}] devices=[{string.Join(',', devices)}] selected={core.VideoDevice} display={core.VideoDisplayFilter} defaultDisplay={core.DefaultVideoDisplayFilter}");
            // Published only after Start, so RequireCore keeps throwing until the core is fully
            // set up.
            _core = core;
            UpdateAudioDevices();
            // Background thread, so it never keeps the process alive. Dispose cancels the token
            // and joins the thread.
            _iterateCancellation = new CancellationTokenSource();
            _iterateThread = new Thread(() => IterateLoop(_iterateCancellation.Token))
            {
                IsBackground = true,
                Name = "PrireTra SIP core"
            };
            _iterateThread.Start();
        }
    }

    public Task RegisterAsync(SipCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Builds a stable single-account id from the trimmed, lower-cased username and server; for
        // example, username " User1 " with server "Sip.Host" gives "legacy-user1-sip.host".
        var id = "legacy-" + credentials.Username.Trim().ToLowerInvariant() + "-" +
                 credentials.Server.Trim().ToLowerInvariant();
        var profile = new SipAccountProfile(
            id,
            SecureCredentialStore.BuildLabel(credentials),
            credentials,
            null);
        // Delegates to the multi-account path with the new profile as the only entry and also as
        // the active one.
        return ConfigureAccountsAsync([profile], id, cancellationToken);
    }

    public Task ConfigureAccountsAsync(
        IReadOnlyList<SipAccountProfile> profiles,
        string activeAccountId,
        CancellationToken cancellationToken = default)
    {
        // The whole method runs synchronously; the returned Task is always already completed.
        cancellationToken.ThrowIfCancellationRequested();

        lock (_sync)
        {
            var core = RequireCore();
            // Accounts cannot be replaced during a call, because ClearAccounts removes the account
            // that call is using.
            if (core.CurrentCall is not null)
            {
                throw new InvalidOperationException(
                    "Finalize a chamada antes de alterar as contas SIP.");
            }

            // Replaces the full set: every previous account and auth info is removed before the
            // new profiles are added.
            ClearAccounts(core);
            // An empty list leaves the service offline with no active account, and publishes an
            // empty account list.
            if (profiles.Count == 0)
            {
                Publish(_snapshot with
                {
                    Registration = DesktopRegistrationState.Offline,
                    Status = "Nenhuma conta configurada"
                });
                PublishAccounts();
                return Task.CompletedTask;
            }

            Publish(_snapshot with
            {
                Registration = DesktopRegistrationState.Connecting,
                Status = "Conectando contas SIP"
            });

            foreach (var profile in profiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var credentials = profile.Credentials;
                // Example: "sip:100@pbx:5080;transport=tcp" parses to host "pbx" and port 5080, so
                // server becomes "pbx:5080". IPv6 hosts gain brackets from FormatHost before the
                // port is appended.
                var endpoint = ParseServer(credentials.Server);
                var host = FormatHost(endpoint.Host);
                var server = endpoint.Port is { } port ? $"{host}:{port}" : host;
                var transport = NormalizeTransport(credentials);

                // Password authentication with no user id, no ha1 and no realm; the domain is the
                // bare host without brackets or port.
                var auth = Factory.Instance.CreateAuthInfo(
                    credentials.Username.Trim(),
                    null,
                    credentials.Password,
                    null,
                    null,
                    endpoint.Host);
                core.AddAuthInfo(auth);

                // The identity uses the host without the port, so the account is "user@host" even
                // when the proxy listens on a custom port.
                var identity = Factory.Instance.CreateAddress("sip:" + credentials.Username.Trim() + "@" + host) ??
                               throw new InvalidOperationException("Identidade SIP inválida para " + profile.Label + ".");
                if (!string.IsNullOrWhiteSpace(credentials.DisplayName))
                {
                    identity.DisplayName = credentials.DisplayName.Trim();
                }

                // The proxy carries the port. Its transport comes from NormalizeTransport, and any
                // value other than tcp or udp maps to TLS.
                var proxy = Factory.Instance.CreateAddress("sip:" + server) ??
                            throw new InvalidOperationException("Servidor SIP inválido para " + profile.Label + ".");
                proxy.Transport = transport switch
                {
                    "tcp" => TransportType.Tcp,
                    "udp" => TransportType.Udp,
                    _ => TransportType.Tls
                };

                var accountParams = core.CreateAccountParams();
                accountParams.IdentityAddress = identity;
                accountParams.ServerAddress = proxy;
                // Registration is sent after AddAccount; its outcome arrives later through
                // RegistrationChanged, which moves the record out of Connecting.
                accountParams.RegisterEnabled = true;

                var runtimeAccount = core.CreateAccount(accountParams);
                // Stored before AddAccount so that RegistrationChanged can find the record. A
                // repeated profile id replaces the earlier entry in the dictionary.
                _accounts[profile.Id] = new RuntimeAccount(
                    profile,
                    runtimeAccount,
                    auth,
                    endpoint.Host,
                    transport,
                    DesktopRegistrationState.Connecting,
                    "Conectando");
                core.AddAccount(runtimeAccount);
            }

            // An unknown active id falls back to the first key the dictionary enumerates. The
            // snapshot is not published here, so it keeps Connecting until a registration event
            // for the active account arrives.
            var selected = _accounts.ContainsKey(activeAccountId)
                ? activeAccountId
                : _accounts.Keys.First();
            SelectAccountCore(core, selected, publish: false);
            PublishAccounts();
        }

        return Task.CompletedTask;
    }

    public void SelectAccount(string accountId)
    {
        lock (_sync)
        {
            var core = RequireCore();
            // Switching is blocked during a call so that the call's owner account and its media
            // encryption stay fixed.
            if (core.CurrentCall is not null)
            {
                throw new InvalidOperationException(
                    "A conta usada na ligação fica protegida até a chamada terminar.");
            }

            SelectAccountCore(core, accountId, publish: true);
        }
    }

    public void Disconnect()
    {
        lock (_sync)
        {
            // Only the current call is terminated. The accounts are then removed and the snapshot
            // is fully reset to offline and idle.
            var core = RequireCore();
            core.CurrentCall?.Terminate();
            ClearAccounts(core);
            _muted = false;
            _held = false;
            Publish(_snapshot with
            {
                Registration = DesktopRegistrationState.Offline,
                Call = DesktopCallState.Idle,
                Status = "Ramal desligado",
                RemoteName = string.Empty,
                RemoteNumber = string.Empty,
                HasVideo = false,
                IsIncoming = false,
                IsMuted = false,
                IsHeld = false,
                IsRecording = false,
                LocalAccountId = string.Empty,
                LocalAccountLabel = string.Empty
            });
            PublishAccounts();
        }
    }

    public void Call(string destination, bool video)
    {
        try
        {
            lock (_sync)
            {
                var core = RequireOnlineCore();
                // Keeps only digits, '*', '#' and '+'; for example, "Ramal 20-1#" becomes "201#".
                // Any input without such characters is rejected below.
                var normalized = new string(destination
                    .Where(c => char.IsDigit(c) || c is '*' or '#' or '+')
                    .ToArray());
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    throw new InvalidOperationException("Informe um número ou ramal.");
                }

                // The domain falls back in order: the host parsed from the configured server, then
                // the identity's domain, then the proxy's domain.
                var active = ActiveRuntime();
                var domain = active.Domain;
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = active.Account.Params?.IdentityAddress?.Domain ?? string.Empty;
                }
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = active.Account.Params?.ServerAddress?.Domain ?? string.Empty;
                }
                if (string.IsNullOrWhiteSpace(domain))
                {
                    throw new InvalidOperationException("O servidor do ramal não informou um domínio para realizar chamadas.");
                }

                var destinationUri = "sip:" + normalized + "@" + domain;
                WriteLog($"CALL requested destination={normalized} uri={destinationUri} video={video}");
                var address = Factory.Instance.CreateAddress(destinationUri) ??
                              throw new InvalidOperationException("O destino " + normalized + " não pôde ser interpretado pelo motor SIP.");
                // Recorded before the invite so CallStateChanged can attribute the early outgoing
                // states to this account.
                _callAccountId = active.Profile.Id;
                _videoRequestedForCurrentCall = video;
                _videoUpgradeAttempted = false;
                // Recovery state, local preview and (on Windows) a warmed preview window are
                // prepared before the INVITE, so the self-view exists while the call is ringing.
                ResetVideoRecovery();
                ConfigureLocalVideoPreview(core, video);
                if (OperatingSystem.IsWindows() && video)
                {
                    WarmLocalVideoPreview(core);
                }
                if (OperatingSystem.IsWindows() && video)
                {
                    // Keep the native video surface configuration live for the
                    // whole call so call-progress updates cannot reset it.
                    core.NativeVideoWindowId = new IntPtr(-1);
                }

                Call? call;
                if (video)
                {
                    // Both checks fail before any SIP traffic: a video call needs at least one
                    // enabled video codec and at least one camera.
                    var payloads = core.VideoPayloadTypes
                        .Where(payload => payload.Enabled())
                        .Select(payload => payload.MimeType)
                        .ToArray();
                    if (payloads.Length == 0)
                    {
                        throw new InvalidOperationException(
                            "Nenhum codec de vídeo está disponível neste computador.");
                    }
                    if (core.VideoDevicesList.ToArray().Length == 0)
                    {
                        throw new InvalidOperationException(
                            "Nenhuma câmera foi encontrada. Conecte ou habilite uma câmera e tente novamente.");
                    }

                    var videoParams = core.CreateCallParams(null) ??
                                      throw new InvalidOperationException(
                                          "O motor de telefonia não conseguiu preparar os parâmetros da videochamada.");
                    // The call is pinned to the active account. Its encryption is the core's
                    // current setting, which SelectAccountCore set for that account.
                    videoParams.Account = active.Account;
                    videoParams.VideoEnabled = true;
                    videoParams.CameraEnabled = true;
                    videoParams.VideoDirection = MediaDirection.SendRecv;
                    videoParams.MediaEncryption = core.MediaEncryption;
                    WriteLog($"VIDEO invite camera={core.VideoDevice} codecs=[{string.Join(',', payloads)}]");
                    call = core.InviteAddressWithParams(address, videoParams);
                }
                else if (core.CreateCallParams(null) is { } audioParams)
                {
                    audioParams.Account = active.Account;
                    audioParams.MediaEncryption = core.MediaEncryption;
                    call = core.InviteAddressWithParams(address, audioParams);
                }
                else
                {
                    // Used when the core cannot build call params: the active account becomes the
                    // default and a plain invite is sent.
                    core.DefaultAccount = active.Account;
                    call = core.InviteAddress(address);
                }

                if (call is null)
                {
                    // Clears the call-scoped fields again. The error text depends on the enabled
                    // audio codec count: zero points to the audio settings, otherwise to the PBX
                    // outbound rule.
                    _callAccountId = string.Empty;
                    _videoRequestedForCurrentCall = false;
                    var audioCodecs = core.AudioPayloadTypes.Count(payload => payload.Enabled());
                    WriteLog($"CALL rejected-before-invite destination={normalized} enabledAudioCodecs={audioCodecs}");
                    throw new InvalidOperationException(
                        audioCodecs == 0
                            ? "Nenhum codec de áudio está habilitado. Abra Configurações de áudio e reinicie o aplicativo."
                            : "O PABX recusou a tentativa de discar " + normalized + ". Verifique a regra de saída desse ramal.");
                }

                WriteLog($"CALL invite-created destination={normalized} video={video}");
            }
        }
        catch (Exception ex)
        {
            WriteLog($"CALL exception type={ex.GetType().FullName} message={ex.Message}{Environment.NewLine}{ex.StackTrace}");
            // A NullReferenceException from the native wrapper is rethrown as an
            // InvalidOperationException with a user-facing message and the original as the inner
            // exception; every other exception propagates unchanged after being logged.
            if (ex is NullReferenceException)
            {
                throw new InvalidOperationException(
                    "O motor de telefonia não conseguiu preparar a chamada. Reinicie o aplicativo e tente novamente.",
                    ex);
            }
            throw;
        }
    }

    public void Answer(bool video)
    {
        lock (_sync)
        {
            var core = RequireCore();
            var call = core.CurrentCall ??
                       throw new InvalidOperationException("Nenhuma chamada recebida.");
            // Video is accepted only if both the user asked for it and the remote offer contains
            // it.
            var remoteOffered = call.RemoteParams?.VideoEnabled == true;
            // The owner is found from the call's own params or To address first, then from the
            // recorded call account, then from the active account.
            var owner = RuntimeForCall(call) ?? RuntimeById(_callAccountId) ?? RuntimeById(_activeAccountId);
            var accept = video && remoteOffered;
            if (accept)
            {
                // Copies the captured remote H264 fmtp into the local payload before the accept
                // params are built.
                ApplyRemoteH264Profile(core, call);
            }
            var acceptParams = core.CreateCallParams(call) ??
                               throw new InvalidOperationException("Não foi possível preparar o atendimento da chamada.");
            acceptParams.VideoEnabled = accept;
            acceptParams.CameraEnabled = accept;
            acceptParams.VideoDirection = accept
                ? MediaDirection.SendRecv
                : MediaDirection.Inactive;
            // SRTP is used only when the owning account runs over TLS and the core supports SRTP.
            acceptParams.MediaEncryption = MediaEncryptionFor(core, owner);
            _videoRequestedForCurrentCall = accept;
            _videoUpgradeAttempted = false;
            ResetVideoRecovery();
            ConfigureLocalVideoPreview(core, accept);
            if (OperatingSystem.IsWindows() && accept)
            {
                // Let the SIP core pick its own native video window for the call
                // instead of an explicit HWND that may be recreated.
                core.NativeVideoWindowId = new IntPtr(-1);
            }
            WriteLog($"VIDEO answer requested={video} remoteOffered={remoteOffered} enabled={accept} camera={core.VideoDevice}");
            call.AcceptWithParams(acceptParams);
            // This throws only after AcceptWithParams, so the call stays connected in audio and
            // the exception simply tells the UI why there is no video.
            if (video && !remoteOffered)
            {
                throw new InvalidOperationException(
                    "A chamada foi atendida com áudio porque a origem ou o PABX não ofereceu vídeo.");
            }
        }
    }

    public void Decline()
    {
        lock (_sync)
        {
            var core = RequireCore();
            // The UI is set to idle before the decline is sent, so the surface clears even if
            // later core events are delayed. Only the current call is declined.
            StopVideoPresentation(core);
            PublishEndedPresentation("Chamada recusada");
            core.CurrentCall?.Decline(Reason.Declined);
        }
    }

    public void Hangup()
    {
        lock (_sync)
        {
            var core = RequireCore();
            StopVideoPresentation(core);
            PublishEndedPresentation("Chamada encerrada");
            (core.CurrentCall ?? core.Calls.FirstOrDefault())?.Terminate();
        }
    }

    public void ToggleMute()
    {
        lock (_sync)
        {
            var core = RequireCore();
            // MicEnabled is core-wide, not per call; Released clears _muted and enables it again.
            _muted = !_muted;
            // Works with or without a call; the flag and the microphone are restored when the last
            // call is released.
            core.MicEnabled = !_muted;
            Publish(_snapshot with { IsMuted = _muted });
        }
    }

    public void ToggleHold()
    {
        lock (_sync)
        {
            var core = RequireCore();
            // The core reports no current call while the call is paused.
            var call = core.CurrentCall ?? core.Calls.FirstOrDefault() ??
                       throw new InvalidOperationException("Nenhuma chamada ativa.");
            // The hold state is flipped locally as soon as the request is sent, without waiting
            // for the core to confirm; later Paused or StreamsRunning events republish the call
            // state.
            if (_held)
            {
                call.Resume();
            }
            else
            {
                call.Pause();
            }
            _held = !_held;
            Publish(_snapshot with
            {
                IsHeld = _held,
                Call = _held ? DesktopCallState.Paused : DesktopCallState.Connected
            });
        }
    }

    public void SetSpeakerVolume(double percent)
    {
        lock (_sync)
        {
            // Converted by PercentToDb, so 50% sets about -6 dB of gain.
            RequireCore().PlaybackGainDb = PercentToDb(percent);
        }
    }

    public void SetMicrophoneVolume(double percent)
    {
        lock (_sync)
        {
            RequireCore().MicGainDb = PercentToDb(percent);
        }
    }

    public void SetDoNotDisturb(bool enabled)
    {
        lock (_sync)
        {
            _doNotDisturb = enabled;
            // Only the status text and the flag change here; incoming calls are rejected with Busy
            // in CallStateChanged while the flag is set.
            var status = _snapshot.Registration == DesktopRegistrationState.Online
                ? (enabled ? "Online · Não Perturbe ativo" : "Online · conexão protegida")
                : _snapshot.Status;
            Publish(_snapshot with { IsDoNotDisturb = enabled, Status = status });
            WriteLog($"DND enabled={enabled}");
        }
    }

    public void StartConference()
    {
        lock (_sync)
        {
            var core = RequireOnlineCore();
            // A conference needs at least two calls, normally one on hold plus a second one placed
            // or answered.
            if (core.CallsNb < 2)
            {
                throw new InvalidOperationException(
                    "Para iniciar uma conferência, mantenha uma chamada em espera e faça ou receba a segunda chamada.");
            }

            // Merges every call and clears the local hold flag, since no merged leg is considered
            // on hold.
            core.AddAllToConference();
            _held = false;
            WriteLog($"CONFERENCE started calls={core.CallsNb}");
        }
    }

    public void InviteToConference(string destination)
    {
        lock (_sync)
        {
            var core = RequireOnlineCore();
            var call = core.CurrentCall ??
                       throw new InvalidOperationException("Inicie ou atenda uma chamada antes de adicionar um participante.");
            var normalized = new string(destination
                .Where(c => char.IsDigit(c) || c is '*' or '#' or '+')
                .ToArray());
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidOperationException("Informe o ramal ou número externo que será adicionado.");
            }
            // Only one call may exist before inviting, so the new leg is always the second one.
            if (core.CallsNb > 1)
            {
                throw new InvalidOperationException(
                    "Já existe outra chamada em andamento. Finalize-a ou una as chamadas antes de adicionar outro participante.");
            }

            // Unlike Call, the domain lookup has no fallback to the proxy's domain.
            var owner = RuntimeForCall(call) ?? ActiveRuntime();
            var domain = owner.Domain;
            if (string.IsNullOrWhiteSpace(domain))
            {
                domain = owner.Account.Params?.IdentityAddress?.Domain ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new InvalidOperationException("O servidor SIP não informou o domínio para a conferência.");
            }

            var uri = "sip:" + normalized + "@" + domain;
            var address = Factory.Instance.CreateAddress(uri) ??
                          throw new InvalidOperationException("Destino da conferência inválido.");

            // Placing the original party on hold is what prevents the agent's
            // immediate external dialing from rebinding the media session.
            call.Pause();
            // The hold flag is set right away so the published snapshot shows the original party
            // on hold.
            _held = true;

            var participantParams = core.CreateCallParams(null) ??
                                    throw new InvalidOperationException("Não foi possível preparar o novo participante.");
            participantParams.Account = owner.Account;
            // The extra participant is always invited audio-only, on the same account and
            // encryption as the original call.
            participantParams.VideoEnabled = false;
            participantParams.CameraEnabled = false;
            participantParams.VideoDirection = MediaDirection.Inactive;
            participantParams.MediaEncryption = MediaEncryptionFor(core, owner);

            Call? participant;
            try
            {
                participant = core.InviteAddressWithParams(address, participantParams);
            }
            catch
            {
                // If the invite throws or returns null, the original call is resumed and unmarked
                // as held so the first party is not left waiting.
                call.Resume();
                _held = false;
                throw;
            }

            if (participant is null)
            {
                call.Resume();
                _held = false;
                throw new InvalidOperationException("O PABX não iniciou a chamada para " + normalized + ".");
            }

            // Consumed in CallStateChanged: the legs are merged when the new one reaches
            // StreamsRunning with at least two calls, or the original is resumed if the new leg is
            // released leaving fewer than two.
            _conferenceInvitePending = true;
            Publish(_snapshot with
            {
                IsHeld = true,
                Status = "Chamando " + normalized + " para conferência"
            });
            WriteLog("CONFERENCE invite destination=" + normalized + " domain=" + domain);
        }
    }

    public void Transfer(string destination)
    {
        lock (_sync)
        {
            // Uses the same digit filter and domain lookup as InviteToConference, so the REFER
            // target is "sip:<digits>@<domain>".
            var core = RequireOnlineCore();
            var call = core.CurrentCall ??
                       throw new InvalidOperationException("Inicie ou atenda uma chamada antes de transferir.");
            var normalized = new string(destination
                .Where(c => char.IsDigit(c) || c is '*' or '#' or '+')
                .ToArray());
            if (string.IsNullOrWhiteSpace(normalized))
            {
                throw new InvalidOperationException("Digite o ramal ou número que receberá a transferência.");
            }

            var owner = RuntimeForCall(call) ?? ActiveRuntime();
            var domain = owner.Domain;
            if (string.IsNullOrWhiteSpace(domain))
            {
                domain = owner.Account.Params?.IdentityAddress?.Domain ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new InvalidOperationException("O servidor SIP não informou o domínio da transferência.");
            }

            var address = Factory.Instance.CreateAddress("sip:" + normalized + "@" + domain) ??
                          throw new InvalidOperationException("Destino de transferência inválido.");
            // Use a blind REFER. Without replaces, the currently connected
            // party stays connected and only this softphone leaves the call,
            // matching the expected transferência simples flow.
            call.TransferTo(address);
            WriteLog("TRANSFER requested destination=" + normalized + " domain=" + domain);
        }
    }

    public string ToggleRecording()
    {
        lock (_sync)
        {
            var core = RequireCore();
            var call = core.CurrentCall ??
                       throw new InvalidOperationException("Inicie ou atenda uma chamada antes de gravar.");
            // A second call stops recording and clears the flag; the core itself closes the file.
            if (_recording)
            {
                call.StopRecording();
                _recording = false;
                Publish(_snapshot with { IsRecording = false });
                WriteLog("RECORD stopped");
                return "Gravação finalizada e salva na pasta Gravações da PrireTra.";
            }

            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "PrireTra",
                "Gravações");
            Directory.CreateDirectory(root);
            // The file name keeps only letters and digits of the remote number and falls back to
            // "chamada"; for example, "+5511" gives "<yyyy-MM-dd_HH-mm-ss>_5511.mkv" in
            // Documents\PrireTra\Gravações.
            var safeName = new string((_snapshot.RemoteNumber ?? "chamada")
                .Where(char.IsLetterOrDigit)
                .ToArray());
            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = "chamada";
            }
            var target = Path.Combine(
                root,
                $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safeName}.mkv");
            var parameters = core.CreateCallParams(call) ??
                            throw new InvalidOperationException("Não foi possível preparar a gravação desta chamada.");
            // The record path is applied with a call update before StartRecording, so the core
            // knows the target when recording begins.
            parameters.RecordFile = target;
            call.Update(parameters);
            call.StartRecording();
            _recording = true;
            Publish(_snapshot with { IsRecording = true });
            WriteLog("RECORD started path=" + target);
            return "Gravação iniciada.";
        }
    }

    public AudioTelemetry GetAudioTelemetry()
    {
        lock (_sync)
        {
            var call = _core?.CurrentCall;
            if (call is null)
            {
                // With no call, the result is zeros, a -96 dBFS level and no traffic.
                return new AudioTelemetry(0, -96, 0, 0, 0, 0);
            }

            try
            {
                var dbfs = call.RecordVolume;
                // Maps -60..0 dBFS linearly to a 0..100 meter: -60 gives 0, -30 gives 50, 0 gives
                // 100, and values outside the range are clamped.
                var meter = Math.Clamp(((dbfs + 60d) / 60d) * 100d, 0d, 100d);
                var stats = call.AudioStats;
                if (call.CurrentParams?.VideoEnabled == true &&
                    DateTimeOffset.Now - _lastVideoStatsLog >= TimeSpan.FromSeconds(1))
                {
                    _lastVideoStatsLog = DateTimeOffset.Now;
                    var videoStats = call.VideoStats;
                    var videoRtt = videoStats?.RoundTripDelay ?? 0f;
                    // Round-trip values between 0 and 10 are treated as seconds and turned into
                    // milliseconds (0.045 gives 45 ms); values of 10 or more are treated as
                    // milliseconds already.
                    var videoRttMs = videoRtt > 0f && videoRtt < 10f
                        ? videoRtt * 1000f
                        : videoRtt;
                    WriteLog(
                        $"VIDEO stats down={videoStats?.DownloadBandwidth ?? 0:0.0}kbps " +
                        $"up={videoStats?.UploadBandwidth ?? 0:0.0}kbps " +
                        $"estimatedDown={videoStats?.EstimatedDownloadBandwidth ?? 0:0.0}kbps " +
                        $"jbuf={videoStats?.JitterBufferSizeMs ?? 0:0.0}ms " +
                        $"rtt={videoRttMs:0.0}ms " +
                        $"late={videoStats?.LatePacketsCumulativeNumber ?? 0} " +
                        $"localLoss={videoStats?.LocalLossRate ?? 0:0.00}% " +
                        $"remoteLoss={videoStats?.ReceiverLossRate ?? 0:0.00}% " +
                        $"recvJitter={videoStats?.ReceiverInterarrivalJitter ?? 0:0.00} " +
                        $"discarded={videoStats?.RtpDiscarded ?? 0} " +
                        $"cumLoss={videoStats?.RtpCumPacketLoss ?? 0} " +
                        $"recvPackets={videoStats?.RtpPacketRecv ?? 0} " +
                        $"sentPackets={videoStats?.RtpPacketSent ?? 0}");
                }

                var roundTrip = stats?.RoundTripDelay ?? 0f;
                var roundTripMs = roundTrip > 0f && roundTrip < 10f
                    ? roundTrip * 1000d
                    : roundTrip;
                // Loss is the worse of the sender and receiver rates; all outputs are floored at
                // zero.
                var loss = Math.Max(stats?.SenderLossRate ?? 0f, stats?.ReceiverLossRate ?? 0f);
                return new AudioTelemetry(
                    meter,
                    dbfs,
                    Math.Max(0d, roundTripMs),
                    Math.Max(0f, loss),
                    Math.Max(0f, stats?.DownloadBandwidth ?? 0f),
                    Math.Max(0f, stats?.UploadBandwidth ?? 0f));
            }
            catch
            {
                // Any exception while reading stats falls back to the same idle telemetry instead
                // of reaching the UI poller.
                return new AudioTelemetry(0, -96, 0, 0, 0, 0);
            }
        }
    }

    public void SetVideoWindows(nint remoteWindow, nint previewWindow)
    {
        lock (_sync)
        {
            var core = RequireCore();
            // On Windows the passed handles are ignored: the core keeps its automatic window, and
            // ConfigureAutomaticVideoWindow later finds and docks what it created.
            if (OperatingSystem.IsWindows())
            {
                // The Linphone 5 Windows sender initialises its encoder from
                // the native window's HDC. Recreating that surface after the
                // first DC is obtained can initialise a second encoder, so the
                // core keeps choosing its own native window on Windows.
                core.NativeVideoWindowId = new IntPtr(-1);
                core.VideoDisplayEnabled = true;
                core.VideoCaptureEnabled = true;
                ConfigureLocalVideoPreview(core, _videoRequestedForCurrentCall);
                WriteLog($"VIDEO Windows automatic native window selected localPreview={_videoRequestedForCurrentCall}");
                return;
            }

            core.NativeVideoWindowId = remoteWindow;
            core.NativePreviewWindowId = previewWindow;
            var call = core.CurrentCall;
            if (call is not null)
            {
                call.NativeVideoWindowId = remoteWindow;
                if (remoteWindow != nint.Zero)
                {
                    // Hooks the first-frame notification, so a decoded frame stops keyframe
                    // recovery; display errors are only logged.
                    call.Listener.OnNextVideoFrameDecoded = _ =>
                        MarkFirstVideoFrameDecoded();
                    call.Listener.OnVideoDisplayErrorOccurred = (_, errorCode) =>
                        WriteLog($"VIDEO display-error code={errorCode}");

                    call.RequestNotifyNextVideoFrameDecoded();
                }
            }
            // Remote display runs only with a real remote window, and preview only with a real
            // preview window; capture stays on either way.
            core.VideoDisplayEnabled = remoteWindow != nint.Zero;
            core.VideoCaptureEnabled = true;
            core.VideoPreviewEnabled = previewWindow != nint.Zero;
            WriteLog($"VIDEO windows remote=0x{remoteWindow.ToInt64():X} preview=0x{previewWindow.ToInt64():X}");
        }
    }

    public void SetVideoHostWindow(nint hostWindow, int toolbarHeight)
    {
        lock (_sync)
        {
            _videoHostWindow = hostWindow;
            // A toolbar height of zero or below keeps the previous value, the video window's own
            // until first set.
            if (toolbarHeight > 0)
            {
                // Already-found render windows are docked at once. The remote window brings its
                // preview along, otherwise only a known preview is placed in the host.
                _videoHostToolbarHeight = toolbarHeight;
            }
            WriteLog($"VIDEO host-window hwnd=0x{hostWindow.ToInt64():X}");
            if (hostWindow != nint.Zero &&
                WindowsNativeVideoWindow.IsUsable(_lastConfiguredVideoWindow))
            {
                WindowsNativeVideoWindow.TryDockIntoHost(
                    _lastConfiguredVideoWindow,
                    _lastConfiguredPreviewWindow,
                    hostWindow,
                    _videoHostToolbarHeight);
            }
            else if (hostWindow != nint.Zero &&
                     WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow))
            {
                WindowsNativeVideoWindow.TryPlacePreviewInHost(
                    _lastConfiguredPreviewWindow,
                    hostWindow,
                    _videoHostToolbarHeight);
            }
        }
    }

    public void SetKeyTonesEnabled(bool enabled)
    {
        // Takes no lock and touches no core state; PlayKeyTone reads the flag.
        _keyTonesEnabled = enabled;
        WriteLog($"TONE keypad-enabled={enabled}");
    }

    public void SetRingbackEnabled(bool enabled)
    {
        lock (_sync)
        {
            _ringbackEnabled = enabled;
            var core = RequireCore();
            // An empty ringback path silences it. Re-enabling restores the stored path, or stays
            // silent when no file was prepared.
            core.Ringback = enabled ? _ringbackPath ?? string.Empty : string.Empty;
            WriteLog($"TONE ringback-enabled={enabled}");
        }
    }

    public void SetIncomingRingtoneEnabled(bool enabled)
    {
        lock (_sync)
        {
            _incomingRingtoneEnabled = enabled;
            var core = RequireCore();
            // Works like the ringback setter but for the incoming call ringtone.
            core.Ring = enabled ? _ringtonePath ?? string.Empty : string.Empty;
            WriteLog($"TONE ringtone-enabled={enabled}");
        }
    }

    public void SendDtmf(char digit)
    {
        lock (_sync)
        {
            var call = RequireCore().CurrentCall;
            if (call is null)
            {
                // Digits typed with no call are silently ignored. The char is cast to sbyte, which
                // keeps the ASCII keypad characters unchanged.
                return;
            }
            call.SendDtmf((sbyte)digit);
        }
    }

    public void PlayKeyTone(char digit)
    {
        if (!_keyTonesEnabled)
        {
            return;
        }

        // The desktop player is tried first; only when it declines does the core play a 120 ms
        // tone, after stopping any tone still playing.
        if (DesktopTonePlayer.TryPlayDtmf(digit))
        {
            WriteLog($"TONE keypad digit={digit} player=windows");
            return;
        }

        lock (_sync)
        {
            var core = RequireCore();
            core.StopDtmf();
            core.PlayDtmf((sbyte)digit, 120);
            WriteLog($"TONE keypad digit={digit} player=linphone");
        }
    }

    public void SelectInput(string id)
    {
        SelectDevice(id, input: true);
    }

    public void SelectOutput(string id)
    {
        SelectDevice(id, input: false);
    }

    public void ReloadAudioDevices()
    {
        lock (_sync)
        {
            var core = RequireCore();
            core.ReloadSoundDevices();
            UpdateAudioDevices();
            WriteLog($"AUDIO devices-reloaded count={AudioDevices.Count}");
        }
    }

    private void SelectDevice(string id, bool input)
    {
        lock (_sync)
        {
            var core = RequireCore();
            // Ids come from DeviceId, so an id from an earlier AudioDevices list still matches
            // after a reload while driver, name and type stay the same; an unknown id is ignored.
            var device = core.ExtendedAudioDevices.FirstOrDefault(d => DeviceId(d) == id);
            if (device is null)
            {
                return;
            }
            if (input)
            {
                core.InputAudioDevice = device;
            }
            else
            {
                // An output device also becomes the ringing device, so the incoming ringtone
                // follows the chosen speaker.
                device.UseForRinging = true;
                core.OutputAudioDevice = device;
            }
        }
    }

    private void RegistrationChanged(
        Core core, Account account, RegistrationState state, string message)
    {
        // Runs inside Iterate with _sync held. Events for accounts not tracked here are ignored.
        var runtime = RuntimeFor(account);
        if (runtime is null)
        {
            return;
        }

        // Ok maps to Online, Progress and Refreshing to Connecting, Failed to Failed, and every
        // other state (for example Cleared or None) to Offline.
        var mapped = state switch
        {
            RegistrationState.Ok => DesktopRegistrationState.Online,
            RegistrationState.Progress or RegistrationState.Refreshing => DesktopRegistrationState.Connecting,
            RegistrationState.Failed => DesktopRegistrationState.Failed,
            _ => DesktopRegistrationState.Offline
        };
        var status = mapped switch
        {
            DesktopRegistrationState.Online => "Online",
            DesktopRegistrationState.Connecting => "Conectando",
            DesktopRegistrationState.Failed => "Falha no registro · " + message,
            _ => "Desconectado"
        };
        // The record is replaced with a copy because RuntimeAccount is immutable.
        _accounts[runtime.Profile.Id] = runtime with
        {
            Registration = mapped,
            Status = status
        };
        WriteLog($"REGISTER account={runtime.Profile.Id} user={runtime.Profile.Credentials.Username} state={state} message={message}");
        PublishAccounts();

        // Only the active account's state reaches the main snapshot; other accounts update only
        // the account list.
        if (runtime.Profile.Id == _activeAccountId)
        {
            var activeStatus = mapped == DesktopRegistrationState.Online && _doNotDisturb
                ? "Online · Não Perturbe ativo"
                : status;
            Publish(_snapshot with { Registration = mapped, Status = activeStatus });
        }
    }

    private void CallStateChanged(Core core, Linphone.Call call, CallState state, string message)
    {
        // Logs the state reported for this call before it may be swapped below.
        WriteLog($"CALL state={state} reason={call.Reason} message={message}");
        // A leg that ends while another call remains, such as a refused conference invite or a
        // second call declined by do-not-disturb, hands the surface to the remaining call.
        if (state is CallState.Error or CallState.End &&
            core.Calls.FirstOrDefault(other => other != call) is { } remaining)
        {
            // From here the remaining call's current state drives the surface; for example, a
            // declined conference leg whose original call is Paused publishes Paused instead of
            // idle.
            call = remaining;
            state = remaining.State;
        }
        if (state == CallState.Connected &&
            _videoRequestedForCurrentCall)
        {
            // On Connected for a requested video call, the captured remote H264 fmtp is aligned
            // with the local and negotiated payloads.
            ApplyRemoteH264Profile(core, call);
        }

        var incoming = state is CallState.IncomingReceived or CallState.IncomingEarlyMedia;
        var owner = RuntimeForCall(call) ?? RuntimeById(_callAccountId) ?? RuntimeById(_activeAccountId);
        if (incoming && owner is not null)
        {
            // Incoming calls are attributed to an account right away, so later states keep the
            // same local account label.
            _callAccountId = owner.Profile.Id;
        }
        if (incoming && _doNotDisturb)
        {
            WriteLog("CALL declined-by-dnd");
            // Rejects with Busy and returns before publishing, so the snapshot never shows the
            // rejected call.
            call.Decline(Reason.Busy);
            return;
        }

        // In a conference the core reports released participants as Released
        // while another call remains; keep the phone surface as it is.
        if (state == CallState.Released && core.CallsNb > 0)
        {
            WriteLog($"CALL participant-released remaining={core.CallsNb}");
            // The conference invite failed: fewer than two calls remain, so the held original is
            // resumed (errors ignored) and the status explains the outcome.
            if (_conferenceInvitePending && core.CallsNb < 2)
            {
                _conferenceInvitePending = false;
                var original = core.Calls.FirstOrDefault();
                try { original?.Resume(); } catch { }
                _held = false;
                Publish(_snapshot with
                {
                    IsHeld = false,
                    Status = "Conferência não completada · chamada original retomada"
                });
            }
            return;
        }

        // States with no mapping here (for example updates in progress) keep the previously
        // published call state.
        var mapped = state switch
        {
            CallState.IncomingReceived or CallState.IncomingEarlyMedia or CallState.OutgoingRinging or CallState.OutgoingEarlyMedia => DesktopCallState.Ringing,
            CallState.OutgoingInit or CallState.OutgoingProgress => DesktopCallState.Outgoing,
            CallState.Connected or CallState.StreamsRunning => DesktopCallState.Connected,
            CallState.Paused or CallState.PausedByRemote => DesktopCallState.Paused,
            CallState.Error or CallState.End or CallState.Released => DesktopCallState.Ended,
            _ => _snapshot.Call
        };

        var remote = call.RemoteAddress;
        var number = remote?.Username ?? string.Empty;
        var name = remote?.DisplayName ?? string.Empty;
        // The display name falls back to the SIP username when the caller sends none.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = number;
        }
        var released = state == CallState.Released;
        var closed = state is CallState.Error or CallState.End ||
                     released;
        var hasVideo = false;
        if (!closed)
        {
            try
            {
                // Includes the requested flag, so a video call shows video UI even before
                // negotiation finishes. A failure reading params leaves hasVideo false and is only
                // logged.
                hasVideo =
                    call.CurrentParams?.VideoEnabled == true ||
                    call.RemoteParams?.VideoEnabled == true ||
                    _videoRequestedForCurrentCall;
            }
            catch (Exception ex)
            {
                WriteLog($"CALL video-params-unavailable state={state} type={ex.GetType().Name} message={ex.Message}");
            }
        }

        if (state == CallState.StreamsRunning)
        {
            WriteLog($"CALL media-negotiated video={hasVideo} localVideo={call.CurrentParams?.VideoEnabled == true} remoteVideo={call.RemoteParams?.VideoEnabled == true}");
            if (hasVideo)
            {
                try
                {
                    ConfigureLocalVideoPreview(core, true);
                    var usedPayload = call.CurrentParams?.UsedVideoPayloadType;
                    if (usedPayload is not null)
                    {
                        WriteLog($"VIDEO negotiated-codec name={usedPayload.MimeType} number={usedPayload.Number} recvFmtp={usedPayload.RecvFmtp ?? ""} sendFmtp={usedPayload.SendFmtp ?? ""}");
                    }
                    // Recovery starts only once per call; the next-request time is set to now so
                    // the first keyframe request goes out on the next loop pass.
                    if (!_videoRecoveryActive)
                    {
                        _videoRecoveryActive = true;
                        _videoFrameDecoded = false;
                        _videoVfuAttempts = 0;
                        _nextVideoVfuRequestAt = DateTimeOffset.UtcNow;
                    }
                    call.Listener.OnNextVideoFrameDecoded = _ => MarkFirstVideoFrameDecoded();
                    call.Listener.OnVideoDisplayErrorOccurred = (_, errorCode) =>
                        WriteLog($"VIDEO display-error code={errorCode}");
                    call.RequestNotifyNextVideoFrameDecoded();
                    // Gives the remote render window a 2 s window to be promoted topmost when
                    // there is no host window.
                    _videoWindowPromoteUntil = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2.0);
                    _videoWindowPromoted = false;
                    ConfigureAutomaticVideoWindow(core, call);
                }
                catch (Exception setupException)
                {
                    WriteLog(
                        "VIDEO automatic-window setup-failed type=" +
                        setupException.GetType().Name + " message=" + setupException.Message);
                }
            }
            
            // The second conference leg is merged as soon as its media runs. A failure keeps the
            // flag set and is only logged.
            if (_conferenceInvitePending && core.CallsNb >= 2)
            {
                try
                {
                    core.AddAllToConference();
                    _conferenceInvitePending = false;
                    _held = false;
                    WriteLog($"CONFERENCE automatic-join calls={core.CallsNb}");
                }
                catch (Exception ex)
                {
                    WriteLog($"CONFERENCE automatic-join-failed type={ex.GetType().Name} message={ex.Message}");
                }
            }

            if (_videoRequestedForCurrentCall &&
                !hasVideo &&
                !_videoUpgradeAttempted)
            {
                _videoUpgradeAttempted = true;
                WriteLog("VIDEO rejected-by-remote keeping-audio-call");
            }
        }

        // Status changes only for End, Error and StreamsRunning of a requested video call; every
        // other state keeps the previous text.
        var status = state switch
        {
            CallState.End => "Chamada encerrada",
            CallState.Error => "Falha na chamada · " + message,
            CallState.StreamsRunning when _videoRequestedForCurrentCall && !hasVideo
                => "Conectado em áudio · o PABX não aceitou vídeo",
            CallState.StreamsRunning when _videoRequestedForCurrentCall
                => "Vídeo conectado",
            _ => _snapshot.Status
        };

        // A closed call clears every call field and shows Idle, not Ended, even though the mapping
        // above produced Ended.
        Publish(_snapshot with
        {
            Call = closed ? DesktopCallState.Idle : mapped,
            RemoteName = closed ? string.Empty : name,
            RemoteNumber = closed ? string.Empty : number,
            HasVideo = !closed && hasVideo,
            IsIncoming = !closed && incoming,
            IsMuted = !closed && _muted,
            IsHeld = !closed && _held,
            IsRecording = !closed && _recording,
            Status = status,
            LocalAccountId = closed ? string.Empty : owner?.Profile.Id ?? string.Empty,
            LocalAccountLabel = closed ? string.Empty : owner?.Profile.Label ?? string.Empty
        });
        if (state is CallState.Error or CallState.End)
        {
            // Error and End hide the render windows; the handle fields themselves are only reset
            // on Released.
            StopVideoPresentation(core);
        }

        if (released)
        {
            // Cleanup runs only when the last call is released, since Released with calls left
            // returned earlier. It drops window handles, turns the microphone back on and resets
            // every per-call flag.
            if (_videoWindowPromoted &&
                _lastConfiguredVideoWindow != nint.Zero)
            {
                WindowsNativeVideoWindow.TryReleaseTopmost(_lastConfiguredVideoWindow);
            }
            _lastConfiguredVideoWindow = nint.Zero;
            _videoWindowPromoteUntil = DateTimeOffset.MinValue;
            _videoWindowPromoted = false;
            ConfigureLocalVideoPreview(core, false);
            _lastConfiguredPreviewWindow = nint.Zero;
            _muted = false;
            core.MicEnabled = true;
            _held = false;
            _recording = false;
            _videoRequestedForCurrentCall = false;
            _videoUpgradeAttempted = false;
            _conferenceInvitePending = false;
            _pendingRemoteH264Fmtp = null;
            ResetVideoRecovery();
            _callAccountId = string.Empty;
        }
    }

    /// <summary>
    /// Whether the core draws its own self-view overlay. Disabled in the
    /// integrated app; the camera still works and SIP video is unchanged.
    /// </summary>
    private static void SetIntegratedSelfView(Core core, bool enabled)
    {
        core.SelfViewEnabled = enabled;
    }

    /// <summary>
    /// Local camera preview must not interfere with the remote video surface.
    /// </summary>
    private void ConfigureLocalVideoPreview(Core core, bool enabled)
    {
        // Elsewhere the core draws the self-view inside its own video output instead of a separate
        // preview window.
        if (!OperatingSystem.IsWindows())
        {
            core.UsePreviewWindow(false);
            SetIntegratedSelfView(core, enabled);
            core.VideoPreviewEnabled = enabled;
            return;
        }

        // On Windows the camera renders into its own preview window, and the core's built-in
        // self-view overlay is turned off.
        core.UsePreviewWindow(true);
        SetIntegratedSelfView(core, false);
        if (enabled && _nativePreviewWindowId == nint.Zero)
        {
            // Ask the core for a native preview window first.
            var created = core.CreateNativePreviewWindowId();
            // Both zero and -1 mean that no window was created, which falls back to the core's
            // automatic window.
            if (created != nint.Zero && created != new IntPtr(-1))
            {
                _nativePreviewWindowId = created;
                core.NativePreviewWindowId = created;
                if (WindowsNativeVideoWindow.IsUsable(created))
                {
                    _lastConfiguredPreviewWindow = created;
                    WindowsNativeVideoWindow.TryPreparePreview(created);
                }
                WriteLog($"VIDEO local-preview created id=0x{created.ToInt64():X}");
            }
            else
            {
                // Fallback for media drivers without an explicit D3D window.
                core.NativePreviewWindowId = new IntPtr(-1);
                WriteLog("VIDEO local-preview automatic window requested");
            }
        }
        core.VideoPreviewEnabled = enabled;
        // Disabling hides the placed preview window and forgets the created id, so the next enable
        // creates a new one.
        if (!enabled && WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow))
        {
            WindowsNativeVideoWindow.TryHide(_lastConfiguredPreviewWindow);
        }
        if (!enabled)
        {
            _nativePreviewWindowId = nint.Zero;
        }
    }

    private void WarmLocalVideoPreview(Core core)
    {
        // Drive the core briefly so its preview window exists while the call
        // is still being placed, rather than only after it becomes active.
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(650);
        do
        {
            core.Iterate();
            if (WindowsNativeVideoWindow.TryFindRenderWindows(nint.Zero, out var remoteCandidate, out var previewCandidate))
            {
                // Prefers the preview candidate and otherwise takes the remote candidate, since
                // before the call connects the first render window found may be the camera
                // preview.
                var preview = WindowsNativeVideoWindow.IsUsable(previewCandidate)
                    ? previewCandidate
                    : remoteCandidate;
                if (WindowsNativeVideoWindow.IsUsable(preview))
                {
                    _lastConfiguredPreviewWindow = preview;
                    WindowsNativeVideoWindow.TryPreparePreview(preview);
                    WriteLog($"VIDEO pre-call preview ready hwnd=0x{preview.ToInt64():X}");
                    return;
                }
            }

            Thread.Sleep(20);
        }
        while (DateTimeOffset.UtcNow < deadline);

        WriteLog("VIDEO pre-call preview warmup timed out");
    }

    private void UpdateAudioDevices()
    {
        // Takes no lock itself; every caller already holds _sync, or is the audio-device listener
        // running inside Iterate.
        var core = _core;
        if (core is null)
        {
            return;
        }

        AudioDevices = core.ExtendedAudioDevices
            .Select(device => new AudioEndpoint(
                DeviceId(device),
                device.DeviceName,
                device.HasCapability(AudioDeviceCapabilities.CapabilityRecord),
                device.HasCapability(AudioDeviceCapabilities.CapabilityPlay)))
            .ToArray();
        // Republishes the unchanged snapshot so subscribers re-read AudioDevices.
        Publish(_snapshot);
    }

    private void IterateLoop(CancellationToken cancellationToken)
    {
        WriteLog("CORE iterate-loop started");
        // Exits on cancellation or once Dispose has set _disposed.
        while (!cancellationToken.IsCancellationRequested && !_disposed)
        {
            var started = Environment.TickCount64;
            try
            {
                lock (_sync)
                {
                    var core = _core;
                    core?.Iterate();
                    // On Windows each pass also places the preview while video is requested, then,
                    // once video is negotiated, finds and docks the remote window and schedules
                    // keyframe requests.
                    if (OperatingSystem.IsWindows())
                    {
                        var call = core?.CurrentCall;
                        if (call is not null)
                        {
                            if (_videoRequestedForCurrentCall)
                            {
                                ConfigureAutomaticPreviewWindow();
                            }
                            if (call.CurrentParams?.VideoEnabled == true)
                            {
                                ConfigureAutomaticVideoWindow(core!, call);
                                RequestVideoFastUpdateIfNeeded(call);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed pass is logged and the loop continues with the next one.
                WriteLog("CORE iterate-error type=" + ex.GetType().Name + " message=" + ex.Message);
            }

            // Keeps a 20 ms cadence: a pass taking 7 ms waits 13 ms, while a pass taking 19 ms or
            // more still waits 1 ms. WaitOne returns true only on cancellation.
            var elapsed = Math.Max(0L, Environment.TickCount64 - started);
            var wait = (int)Math.Max(1L, 20L - elapsed);
            if (cancellationToken.WaitHandle.WaitOne(wait))
            {
                break;
            }
        }
        WriteLog("CORE iterate-loop stopped");
    }

    private void RequestVideoFastUpdateIfNeeded(Linphone.Call call)
    {
        // No request goes out before recovery starts, after the first decoded frame, after six
        // attempts, or before the scheduled time.
        if (!_videoRecoveryActive ||
            _videoFrameDecoded ||
            _videoVfuAttempts >= 6 ||
            DateTimeOffset.UtcNow < _nextVideoVfuRequestAt)
        {
            return;
        }
        try
        {
            call.SendVfuRequest();
            _videoVfuAttempts++;
            // Starting at t=0, requests go out at about 0, 0.65, 1.65, 3.15, 5.65 and 9.65 s; each
            // attempt sets the delay before the next one.
            var delay = _videoVfuAttempts switch
            {
                1 => TimeSpan.FromMilliseconds(650),
                2 => TimeSpan.FromSeconds(1.0),
                3 => TimeSpan.FromSeconds(1.5),
                4 => TimeSpan.FromSeconds(2.5),
                _ => TimeSpan.FromSeconds(4.0)
            };
            _nextVideoVfuRequestAt = DateTimeOffset.UtcNow + delay;
            WriteLog($"VIDEO keyframe-request attempt={_videoVfuAttempts}");
            // From the fourth request on, one media renegotiation per call is tried.
            if (_videoVfuAttempts >= 4 && !_videoMediaRecoveryAttempted)
            {
                TryRenegotiateSilentVideo(call);
            }
        }
        catch (Exception ex)
        {
            // A failed request still counts toward the six-attempt cap and is retried after 1 s.
            _videoVfuAttempts++;
            _nextVideoVfuRequestAt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(1);
            WriteLog($"VIDEO keyframe-request-failed attempt={_videoVfuAttempts} type={ex.GetType().Name} message={ex.Message}");
        }
    }

    private void TryRenegotiateSilentVideo(Linphone.Call call)
    {
        try
        {
            var stats = call.VideoStats;
            // Renegotiates only when no video RTP has arrived while at least 100 packets were
            // sent, meaning the local side is sending but receiving nothing.
            if ((stats?.RtpPacketRecv ?? 0) > 0 ||
                (stats?.RtpPacketSent ?? 0) < 100)
            {
                return;
            }

            var parameters = _core?.CreateCallParams(call);
            if (parameters is null)
            {
                return;
            }

            parameters.VideoEnabled = true;
            parameters.CameraEnabled = true;
            parameters.VideoDirection = MediaDirection.SendRecv;
            // Marked before Update, so even an update that throws is never retried in the same
            // call.
            _videoMediaRecoveryAttempted = true;
            call.Update(parameters);
            WriteLog(
                $"VIDEO media-renegotiation requested recvPackets={stats?.RtpPacketRecv ?? 0} " +
                $"sentPackets={stats?.RtpPacketSent ?? 0}");
        }
        catch (Exception ex)
        {
            _videoMediaRecoveryAttempted = true;
            WriteLog(
                $"VIDEO media-renegotiation failed type={ex.GetType().Name} message={ex.Message}");
        }
    }

    private void MarkFirstVideoFrameDecoded()
    {
        // Fires from the frame listener inside Iterate; only the first frame after a reset changes
        // state.
        if (_videoFrameDecoded)
        {
            return;
        }

        _videoFrameDecoded = true;
        _videoRecoveryActive = false;
        _nextVideoVfuRequestAt = DateTimeOffset.MaxValue;
        WriteLog($"VIDEO first-frame-decoded afterKeyframeRequests={_videoVfuAttempts}");
    }

    private void ResetVideoRecovery()
    {
        // Returns every recovery field to its idle value. The next StreamsRunning with video
        // starts a new schedule.
        _videoRecoveryActive = false;
        _videoFrameDecoded = false;
        _videoMediaRecoveryAttempted = false;
        _videoVfuAttempts = 0;
        _nextVideoVfuRequestAt = DateTimeOffset.MaxValue;
    }

    private void LogVideoSdpDetails(string domain, string message)
    {
        // This runs for every native log message, so most lines are dropped by this cheap
        // substring check first.
        if (!message.Contains("m=video", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("a=rtpmap:", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("a=fmtp:", StringComparison.OrdinalIgnoreCase) &&
            !message.Contains("a=rtcp-fb:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var lines = message.Split(
            ['\r', '\n'],
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(line =>
                line.StartsWith("m=video", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("a=fmtp:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("a=rtcp-fb:", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("a=sendrecv", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("a=sendonly", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("a=recvonly", StringComparison.OrdinalIgnoreCase) ||
                line.Equals("a=inactive", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Logs the distinct video-related SDP lines of one message joined with " | ".
        if (lines.Length > 0)
        {
            WriteLog($"VIDEO SDP domain={domain} lines=[{string.Join(" | ", lines)}]");
        }

        // Capture the H264 fmtp parameters seen in the SDP; they are applied
        // to the local payload once the call is answered or connected.
        var rtpmap = message.Split(
                ['\r', '\n'],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line =>
                line.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase) &&
                line.Contains("H264/90000", StringComparison.OrdinalIgnoreCase));
        if (rtpmap is null)
        {
            return;
        }
        // The payload number sits between "a=rtpmap:" and the first space; "a=rtpmap:102
        // H264/90000" gives "102", and the matching fmtp prefix is "a=fmtp:102 ". A space right
        // after the colon means there is no number, and the line is skipped.
        var separator = rtpmap.IndexOf(' ');
        if (separator <= "a=rtpmap:".Length)
        {
            return;
        }
        var payload = rtpmap["a=rtpmap:".Length..separator];
        var fmtpPrefix = "a=fmtp:" + payload + " ";
        var fmtpLine = message.Split(
                ['\r', '\n'],
                StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line =>
                line.StartsWith(
                    fmtpPrefix,
                    StringComparison.OrdinalIgnoreCase));
        if (fmtpLine is not null)
        {
            var parameters = fmtpLine[fmtpPrefix.Length..].Trim();
            if (parameters.Contains(
                    "profile-level-id",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Only an fmtp that names profile-level-id is kept; each qualifying SDP overwrites
                // the previous value.
                _pendingRemoteH264Fmtp = parameters;
                WriteLog($"VIDEO remote-h264-fmtp captured={_pendingRemoteH264Fmtp}");
            }
        }
    }

    private void ApplyRemoteH264Profile(Core core, Linphone.Call? call = null)
    {
        if (string.IsNullOrWhiteSpace(_pendingRemoteH264Fmtp))
        {
            return;
        }

        var remote = _pendingRemoteH264Fmtp;
        // A captured fmtp that carries the compat profile-level-id but no parameter sets gets the
        // fixed sprop-parameter-sets appended.
        if (remote.Contains(
                SaperxCifProfile,
                StringComparison.OrdinalIgnoreCase) &&
            !remote.Contains(
                "sprop-parameter-sets",
                StringComparison.OrdinalIgnoreCase))
        {
            remote += ";sprop-parameter-sets=" + SaperxCifParameterSets;
            WriteLog("VIDEO saperx-cif parameter-sets injected");
        }

        var payload = core.VideoPayloadTypes.FirstOrDefault(
            item => item.MimeType.Equals("H264", StringComparison.OrdinalIgnoreCase));
        if (payload is null)
        {
            return;
        }
        // The first H264 payload of the core takes the remote parameters, and so does the
        // negotiated payload when it is H264. The captured value stays until the final Released.
        payload.RecvFmtp = remote;

        var negotiatedPayload = call?.CurrentParams?.UsedVideoPayloadType;
        if (negotiatedPayload?.MimeType.Equals(
                "H264",
                StringComparison.OrdinalIgnoreCase) == true)
        {
            negotiatedPayload.RecvFmtp = remote;
        }
        WriteLog("VIDEO local-h264-fmtp aligned=" + payload.RecvFmtp);
    }

    private void ConfigureAutomaticVideoWindow(Core core, Linphone.Call call)
    {
        // Runs on every loop pass with negotiated video and once at StreamsRunning; it does
        // nothing off Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The remote call surface is the primary D3D renderer. Keep it as the
        // preferred window once it has been found.
        var selected = _lastConfiguredVideoWindow;
        if (!WindowsNativeVideoWindow.IsUsable(selected))
        {
            // Windows: leave Linphone in automatic-window mode and let the
            // WindowsNativeVideoWindow helper find and configure the window
            // the core created, starting from the id it reports.
            var coreWindow = call.NativeVideoWindowId;
            // The call's own window id is preferred; zero or the -1 automatic sentinel falls back
            // to the core's id as the search start.
            if (coreWindow == nint.Zero || coreWindow == new IntPtr(-1))
            {
                coreWindow = core.NativeVideoWindowId;
            }
            if (!WindowsNativeVideoWindow.TryFindAndConfigure(
                    coreWindow,
                    _videoHostWindow,
                    out selected))
            {
                return;
            }
            _lastConfiguredVideoWindow = selected;

            WriteLog($"VIDEO automatic-window ready hwnd=0x{selected.ToInt64():X}");
        }

        // A preview window is adopted only if none is known yet and the candidate differs from the
        // remote render window.
        if (!WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow) &&
            WindowsNativeVideoWindow.TryFindRenderWindows(
                _videoHostWindow,
                out _,
                out var previewCandidate) &&
            WindowsNativeVideoWindow.IsUsable(previewCandidate) &&
                    previewCandidate != _lastConfiguredVideoWindow)
        {
            _lastConfiguredPreviewWindow = previewCandidate;
            WindowsNativeVideoWindow.TryPreparePreview(previewCandidate);
            WriteLog($"VIDEO preview-window ready hwnd=0x{previewCandidate.ToInt64():X}");
        }
        if (WindowsNativeVideoWindow.IsUsable(_videoHostWindow))
        {
            // Keep Linphone's render and self-preview HWNDs inside the active
            // call page.
            WindowsNativeVideoWindow.TryDockIntoHost(
                _lastConfiguredVideoWindow,
                _lastConfiguredPreviewWindow,
                _videoHostWindow,
                _videoHostToolbarHeight);
        }
        else if (WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow))
        {
            // Without a host window, attach the preview to the remote video window.
            WindowsNativeVideoWindow.TryAttachPreview(
                _lastConfiguredPreviewWindow,
                _lastConfiguredVideoWindow);
        }

        if (!WindowsNativeVideoWindow.IsUsable(_videoHostWindow))
        {
            // Without a host, the remote window is made topmost once during the 2 s promotion
            // window and released on the first pass after the deadline.
            if (!_videoWindowPromoted &&
                DateTimeOffset.UtcNow < _videoWindowPromoteUntil &&
                WindowsNativeVideoWindow.TryPromote(_lastConfiguredVideoWindow))
            {
                _videoWindowPromoted = true;
                WriteLog(
                    $"VIDEO automatic-window promoted hwnd=0x{_lastConfiguredVideoWindow.ToInt64():X}");
            }
            else if (_videoWindowPromoted &&
                     DateTimeOffset.UtcNow >= _videoWindowPromoteUntil &&
                     WindowsNativeVideoWindow.TryReleaseTopmost(_lastConfiguredVideoWindow))
            {
                _videoWindowPromoted = false;
                WriteLog(
                    $"VIDEO automatic-window released-topmost hwnd=0x{_lastConfiguredVideoWindow.ToInt64():X}");
            }
        }
    }

    private void ConfigureAutomaticPreviewWindow()
    {
        // Preview placement needs a usable host window; otherwise it waits for the remote-window
        // path.
        if (!OperatingSystem.IsWindows() || !WindowsNativeVideoWindow.IsUsable(_videoHostWindow))
        {
            return;
        }

        // Prime Linphone's own self-view HWND while dialing/ringing and keep
        // it placed inside the host window.
        if (!WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow) &&
            WindowsNativeVideoWindow.TryFindRenderWindows(
                _videoHostWindow,
                out var remoteCandidate,
                out var previewCandidate))
        {
            // As in the warm-up, a lone remote candidate is used as the preview, unless it is
            // already the remote render window.
            var preview = WindowsNativeVideoWindow.IsUsable(previewCandidate)
                ? previewCandidate
                : remoteCandidate;
            if (WindowsNativeVideoWindow.IsUsable(preview) &&
                preview != _lastConfiguredVideoWindow)
            {
                _lastConfiguredPreviewWindow = preview;
                WindowsNativeVideoWindow.TryPreparePreview(preview);
                WriteLog($"VIDEO early-preview ready hwnd=0x{preview.ToInt64():X}");
            }
        }
        if (WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow))
        {
            WindowsNativeVideoWindow.TryPlacePreviewInHost(
                _lastConfiguredPreviewWindow,
                _videoHostWindow,
                _videoHostToolbarHeight);
        }
    }

    private void StopVideoPresentation(Core core)
    {
        // Hides both render windows but keeps their handles, so the final Released can still
        // release a promoted window.
        _videoRequestedForCurrentCall = false;
        ConfigureLocalVideoPreview(core, false);
        if (WindowsNativeVideoWindow.IsUsable(_lastConfiguredPreviewWindow))
        {
            WindowsNativeVideoWindow.TryHide(_lastConfiguredPreviewWindow);
        }
        if (WindowsNativeVideoWindow.IsUsable(_lastConfiguredVideoWindow))
        {
            WindowsNativeVideoWindow.TryHide(_lastConfiguredVideoWindow);
        }
    }

    private void PublishEndedPresentation(string status)
    {
        // Used by Decline and Hangup to set the UI to idle before the core reports the end.
        Publish(_snapshot with
        {
            Call = DesktopCallState.Idle,
            RemoteName = string.Empty,
            RemoteNumber = string.Empty,
            HasVideo = false,
            IsIncoming = false,
            IsMuted = false,
            IsHeld = false,
            IsRecording = false,
            Status = status,
            LocalAccountId = string.Empty,
            LocalAccountLabel = string.Empty
        });
    }

    private Core RequireCore() =>
        _core ?? throw new InvalidOperationException("Motor de telefonia ainda não iniciou.");

    private Core RequireOnlineCore()
    {
        // The active account is checked first, so with no account the error asks for a selection
        // rather than reporting the core as not started.
        var active = ActiveRuntime();
        if (active.Registration != DesktopRegistrationState.Online)
        {
            throw new InvalidOperationException("A conta " + active.Profile.Label + " ainda não está online.");
        }
        return RequireCore();
    }

    private void ClearAccounts(Core core)
    {
        // Removal errors are ignored so one bad account cannot stop the others from being cleared.
        foreach (var runtime in _accounts.Values)
        {
            try
            {
                core.RemoveAccount(runtime.Account);
            }
            catch
            {
                // Linphone releases associated account objects internally.
            }
        }
        _accounts.Clear();
        _activeAccountId = string.Empty;
        _callAccountId = string.Empty;
        // Sets Accounts to empty without raising AccountsChanged; callers publish afterwards.
        Accounts = [];
        core.ClearAllAuthInfo();
    }

    private RuntimeAccount ActiveRuntime() =>
        RuntimeById(_activeAccountId) ??
        throw new InvalidOperationException("Selecione uma conta SIP para realizar a chamada.");

    /// <summary>
    /// Blank ids and unknown ids both give null.
    /// </summary>
    private RuntimeAccount? RuntimeById(string id) =>
        string.IsNullOrWhiteSpace(id) ? null :
        _accounts.TryGetValue(id, out var runtime) ? runtime : null;

    private RuntimeAccount? RuntimeFor(Account? account)
    {
        if (account is null)
        {
            return null;
        }
        // A reference match wins. Otherwise the username is compared case-insensitively, and the
        // domain must match unless the account reports none.
        var exact = _accounts.Values.FirstOrDefault(a => ReferenceEquals(a.Account, account));
        if (exact is not null)
        {
            return exact;
        }
        var username = account.Params?.IdentityAddress?.Username;
        var domain = account.Params?.IdentityAddress?.Domain;
        return _accounts.Values.FirstOrDefault(a =>
            string.Equals(a.Profile.Credentials.Username, username, StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrWhiteSpace(domain) || string.Equals(a.Domain, domain, StringComparison.OrdinalIgnoreCase)));
    }

    private RuntimeAccount? RuntimeForCall(Linphone.Call call)
    {
        try
        {
            // The account from the requested params is tried first, then the one from the current
            // params. The final fallback matches the call's To address, which for an incoming call
            // names the local identity.
            var byParams = RuntimeFor(call.Params?.Account) ??
                           RuntimeFor(call.CurrentParams?.Account);
            if (byParams is not null)
            {
                return byParams;
            }

            var localIdentity = call.ToAddress;
            return _accounts.Values.FirstOrDefault(runtime =>
                string.Equals(
                    runtime.Profile.Credentials.Username,
                    localIdentity?.Username,
                    StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(localIdentity?.Domain) ||
                 string.Equals(runtime.Domain, localIdentity.Domain, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            // Any wrapper exception while inspecting the call means the owner is unknown.
            return null;
        }
    }

    private void SelectAccountCore(Core core, string accountId, bool publish)
    {
        var runtime = RuntimeById(accountId) ??
                      throw new InvalidOperationException("A conta SIP selecionada não está mais disponível.");
        _activeAccountId = accountId;
        // The default account and the core-wide media encryption both follow the selection, so
        // plain invites and Call use this account's settings.
        core.DefaultAccount = runtime.Account;
        core.MediaEncryption = MediaEncryptionFor(core, runtime);
        PublishAccounts();
        if (publish)
        {
            var status = runtime.Registration == DesktopRegistrationState.Online && _doNotDisturb
                ? "Online · Não Perturbe ativo"
                : runtime.Status;
            Publish(_snapshot with
            {
                Registration = runtime.Registration,
                Status = status
            });
        }
        WriteLog($"ACCOUNT selected id={runtime.Profile.Id} user={runtime.Profile.Credentials.Username} server={runtime.Profile.Credentials.Server}");
    }

    private void PublishAccounts()
    {
        // Rebuilt from scratch on every publish, with IsActive computed against the current active
        // id.
        Accounts = _accounts.Values
            .Select(runtime => new SipAccountStatus(
                runtime.Profile.Id,
                runtime.Profile.Label,
                runtime.Profile.Credentials.Username,
                runtime.Profile.Credentials.Server,
                runtime.Registration,
                runtime.Status,
                runtime.Profile.Id == _activeAccountId))
            .ToArray();
        AccountsChanged?.Invoke(this, Accounts);
    }

    /// <summary>
    /// SRTP is used only for TLS accounts on a core that supports it; a null account or any other
    /// transport gets no media encryption.
    /// </summary>
    private static MediaEncryption MediaEncryptionFor(Core core, RuntimeAccount? runtime) =>
        runtime?.Transport == "tls" && core.MediaEncryptionSupported(MediaEncryption.Srtp)
            ? MediaEncryption.Srtp
            : MediaEncryption.None;

    private void Publish(SoftphoneSnapshot snapshot)
    {
        // The field is replaced before the event fires, so handlers that read Snapshot see the
        // same value.
        _snapshot = snapshot;
        StateChanged?.Invoke(this, snapshot);
    }

    private static SipServerEndpoint ParseServer(string value)
    {
        // Strips the sip:/sips: schemes, slashes at either end, any user part before the last '@',
        // and anything after the first '/', ';' or '?'.
        var server = value.Trim()
            .Replace("sips:", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("sip:", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim('/');
        var identityEnd = server.LastIndexOf('@');
        if (identityEnd >= 0)
        {
            server = server[(identityEnd + 1)..];
        }

        var pathStart = server.IndexOfAny(['/', ';', '?']);
        if (pathStart >= 0)
        {
            server = server[..pathStart];
        }

        // Bracketed hosts such as "[host]:5061" give the inner host and a port; "[]" or a missing
        // ']' throws, and a non-numeric port after ']' is dropped.
        if (server.StartsWith('['))
        {
            var close = server.IndexOf(']');
            if (close <= 1)
            {
                throw new InvalidOperationException("Servidor SIP inválido.");
            }
            var host = server[1..close];
            int? bracketPort = null;
            if (close + 1 < server.Length &&
                server[close + 1] == ':' &&
                int.TryParse(server[(close + 2)..], out var parsedPort))
            {
                bracketPort = ValidatePort(parsedPort);
            }
            return new SipServerEndpoint(host, bracketPort);
        }

        var firstColon = server.IndexOf(':');
        var lastColon = server.LastIndexOf(':');
        // Exactly one colon with a numeric tail means host:port. "pbx:5080" gives pbx and 5080,
        // while an unbracketed IPv6 host (several colons) is kept whole with no port.
        if (firstColon > 0 && firstColon == lastColon &&
            int.TryParse(server[(lastColon + 1)..], out var port))
        {
            return new SipServerEndpoint(
                server[..lastColon],
                ValidatePort(port));
        }

        if (string.IsNullOrWhiteSpace(server))
        {
            throw new InvalidOperationException("Informe o servidor SIP.");
        }
        return new SipServerEndpoint(server, null);
    }

    private static int ValidatePort(int port)
    {
        // Rejects 0 and anything above 65535, so "pbx:70000" fails instead of being ignored.
        if (port is < 1 or > 65535)
        {
            throw new InvalidOperationException("A porta SIP deve estar entre 1 e 65535.");
        }
        return port;
    }

    private static string FormatHost(string host) =>
        host.Contains(':') ? "[" + host + "]" : host;

    private static string NormalizeTransport(SipCredentials credentials)
    {
        var transport = credentials.Transport?.Trim().ToLowerInvariant();
        // An explicit tls, tcp or udp wins. Any other value, or none, falls back to the UseTls
        // flag.
        return transport is "tls" or "tcp" or "udp"
            ? transport
            : credentials.UseTls ? "tls" : "udp";
    }

    private static string DeviceId(AudioDevice device) =>
        $"{device.DriverName}|{device.DeviceName}|{device.Type}";

    private static float PercentToDb(double percent)
    {
        // Maps percent to dB on a logarithmic scale: 100% gives 0 dB, 50% about -6 dB, 10% gives
        // -20 dB, and 0% or anything quieter than -60 dB gives -60 dB. Inputs above 100 are
        // clamped to 0 dB.
        var linear = Math.Clamp(percent, 0, 100) / 100d;
        return linear <= 0 ? -60f : (float)Math.Clamp(20d * Math.Log10(linear), -60, 0);
    }

    private static void WriteLog(string message)
    {
        try
        {
            // Each line is appended with an ISO 8601 timestamp, reopening the file every time. If
            // local app data fails, the app folder is tried, and a second failure is ignored.
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrireTra");
            Directory.CreateDirectory(root);
            File.AppendAllText(
                Path.Combine(
                    root,
                    "softphone.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // A logging failure must never prevent telephony from running.
            try
            {
                File.AppendAllText(
                    Path.Combine(
                        AppContext.BaseDirectory,
                        "softphone.log"),
                    $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
            catch
            {
                // Best effort diagnostics only.
            }
        }
    }

    private sealed record SipServerEndpoint(string Host, int? Port);

    /// <summary>
    /// Immutable record per configured account: the profile, the core's account and auth objects,
    /// the bare host used as the calling domain, the normalized transport, and the latest
    /// registration state and text.
    /// </summary>
    private sealed record RuntimeAccount(
        SipAccountProfile Profile,
        Account Account,
        AuthInfo Auth,
        string Domain,
        string Transport,
        DesktopRegistrationState Registration,
        string Status);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        // Stops the loop first and waits up to 2 s for it. Dispose skips the join when it runs on
        // the loop thread itself, since joining itself would never return.
        _iterateCancellation?.Cancel();
        var thread = _iterateThread;
        if (thread is not null && thread.IsAlive && thread != Thread.CurrentThread)
        {
            // Do not free the core while the dedicated SIP loop is still
            // executing Iterate().
            thread.Join(TimeSpan.FromSeconds(2));
        }
        _iterateCancellation?.Dispose();
        _iterateCancellation = null;
        _iterateThread = null;

        lock (_sync)
        {
            if (_core is not null)
            {
                // Keep the core and its accounts alive for the whole process;
                // the OS reclaims their native memory when the process exits.
                ShutdownKeepAlive.Add(_core);
                foreach (var runtime in _accounts.Values)
                {
                    ShutdownKeepAlive.Add(runtime.Account);
                    ShutdownKeepAlive.Add(runtime.Auth);
                }
            }

            _accounts.Clear();
            _core = null;
        }
    }
}
