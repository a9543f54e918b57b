/*
 * Main-window view model for a desktop SIP softphone built on Avalonia and CommunityToolkit.Mvvm.
 * The constructor restores saved preferences and call history, subscribes to the softphone
 * engine's state and account events, starts two dispatcher timers and launches asynchronous
 * initialisation. Initialisation either fills the window with sample data (preview mode) or starts
 * the engine and configures every account in the stored vault. Engine events are moved onto the UI
 * thread, where they drive call state, status colours and recent-call logging, while commands
 * cover calling, code-based provisioning, manual login, account switching and quick contacts. The
 * `_vault` field is the shared account state: most account operations read it, replace it and save
 * it back through the credential store, then hand the account list to the engine.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrireTra.Desktop.Models;
using PrireTra.Desktop.Services;

namespace PrireTra.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Edition flags read the branding settings, except the CalreRex flag, which is fixed at false.
    /// </summary>
    public bool IsFoaEdition => BrandingInfo.IsFoaEdition;
    public bool IsCalreRexEdition => false;
    public bool IsAutomotiveEdition => BrandingInfo.IsAutomotiveEdition;
    /// <summary>
    /// Because the CalreRex flag is always false, this is true only when neither the Foa nor the
    /// Automotive edition is active.
    /// </summary>
    public bool IsStandardEdition => !IsFoaEdition && !IsCalreRexEdition && !IsAutomotiveEdition;
    public string WindowTitle => BrandingInfo.AppName;
    public string AppHeaderText => BrandingInfo.AppHeader;
    public string HdLabel => BrandingInfo.HdName;
    public string VoiceButtonSubtitle => BrandingInfo.VoiceButtonSubtitle;
    public string QualityTitle => BrandingInfo.QualityTitle;
    public string ActivationSubtitle => BrandingInfo.ActivationSubtitle;
    public string SmartLineName => BrandingInfo.SmartLineName;
    public string SettingsFooterText => BrandingInfo.SettingsFooter;
    public string StartupTooltip => "PrireTra inicia minimizado e mantém todas as contas protegidas prontas para receber chamadas";

    private readonly ISoftphoneService _softphone;
    private readonly ProvisioningClient _provisioning;
    private readonly SecureCredentialStore _credentialStore;
    private readonly DispatcherTimer _callTimer;
    private readonly DispatcherTimer _telemetryTimer;
    /// <summary>
    /// Backing list for call history. New entries are inserted at index 0, the list is capped at
    /// 100, and it is saved after every change; `RecentCalls` is rebuilt from it for display.
    /// </summary>
    private readonly List<RecentCallEntry> _recentCallEntries = [];
    /// <summary>
    /// Cancels the provisioning poll loop. A new source is created for each activation request, and
    /// disposal cancels it.
    /// </summary>
    private CancellationTokenSource? _activationCancellation;
    /// <summary>
    /// The outstanding provisioning request. It drives the countdown in `UpdateTimers`, tells
    /// `CancelPendingActivationAsync` what to withdraw on the server, and is cleared only by
    /// `ResetActivation`.
    /// </summary>
    private ActivationRequest? _activation;
    /// <summary>
    /// Set on the first Connected snapshot of a call and cleared when no call is active;
    /// `UpdateTimers` derives `CallDuration` from it.
    /// </summary>
    private DateTimeOffset? _callStartedAt;
    private string _trackedRemoteName = string.Empty;
    private string _trackedRemoteNumber = string.Empty;
    /// <summary>
    /// Device ids restored from preferences or last chosen by the user. `RefreshDevices` uses them
    /// when there is no current selection, and they are saved with the other preferences.
    /// </summary>
    private string? _preferredInputDeviceId;
    private string? _preferredOutputDeviceId;
    /// <summary>
    /// True while `RefreshDevices` rebuilds the device lists, so the selection-change hooks do not
    /// treat the rebuild as a user choice and do not save or reselect.
    /// </summary>
    private bool _loadingAudioDevices;
    /// <summary>
    /// Starts empty with a blank active id until the credential store is loaded or preview data
    /// replaces it.
    /// </summary>
    private SipAccountVault _vault = new([], string.Empty);
    /// <summary>
    /// Phase of the equaliser animation, advanced by 0.34 on every telemetry tick.
    /// </summary>
    private double _telemetryPhase;
    private double _smoothedVoiceLevel;
    /// <summary>
    /// Per-call state for the history record. It is filled in while a call is active and written
    /// out and cleared by `TrackRecentCall` once the call ends.
    /// </summary>
    private bool _callTrackingActive;
    private bool _trackedCallIncoming;
    private bool _trackedCallAnswered;
    private DateTimeOffset _trackedCallBeganAt;
    private DateTimeOffset? _trackedCallConnectedAt;
    /// <summary>
    /// Set while `RefreshAccountStatuses` repopulates the account list, so
    /// `OnSelectedSipAccountChanged` does not read the rebuild as a request to switch accounts.
    /// </summary>
    private bool _changingAccountSelection;
    /// <summary>
    /// Records whether settings was open when activation started, so closing activation can return
    /// to it.
    /// </summary>
    private bool _returnToSettingsAfterActivation;
    private bool _disposed;
    /// <summary>
    /// Preview mode is on only when the variable is exactly "1". In that mode the engine is never
    /// started and nothing is persisted.
    /// </summary>
    private readonly bool _previewMode = string.Equals(Environment.GetEnvironmentVariable("PRIRETRA_PREVIEW"), "1", StringComparison.Ordinal);

    public ObservableCollection<ContactItem> Contacts { get; } = [];
    public ObservableCollection<SipAccountStatus> SipAccounts { get; } = [];
    public ObservableCollection<RecentCallItem> RecentCalls { get; } = [];
    public ObservableCollection<AudioEndpoint> InputDevices { get; } = [];
    public ObservableCollection<AudioEndpoint> OutputDevices { get; } = [];
    /// <summary>
    /// These labels are mapped to transport ids in `ManualLoginAsync` and back again in
    /// `NormalizeTransportLabel`.
    /// </summary>
    public ObservableCollection<string> SipTransports { get; } = ["TLS + SRTP", "TCP", "UDP"];

    /// <summary>
    /// Each field marked `[ObservableProperty]` becomes a generated public property with change
    /// notification, plus a partial `On…Changed` hook that some fields implement further down.
    /// </summary>
    [ObservableProperty] private string dialNumber = string.Empty;
    [ObservableProperty] private string statusText = "Preparando telefonia";
    [ObservableProperty] private string statusDetail = "Inicializando áudio seguro";
    [ObservableProperty] private IBrush statusBrush = Brush.Parse("#F2B84B");
    [ObservableProperty] private bool isOnline;
    [ObservableProperty] private string ramalActionText = "Ativar ramal";
    [ObservableProperty] private string ramalActionIcon = "＋";
    [ObservableProperty] private bool ramalActionBusy;
    [ObservableProperty] private bool isInCall;
    [ObservableProperty] private bool isIncoming;
    [ObservableProperty] private bool isMuted;
    [ObservableProperty] private bool isHeld;
    [ObservableProperty] private bool isDoNotDisturb;
    [ObservableProperty] private bool isRecording;
    [ObservableProperty] private bool isConferenceDialMode;
    [ObservableProperty] private bool isTransferMode;
    [ObservableProperty] private bool isDialEntryVisible = true;
    [ObservableProperty] private bool canStartCall = true;
    [ObservableProperty] private bool canCaptureQueue;
    [ObservableProperty] private double speakerVolume = 85;
    [ObservableProperty] private double microphoneVolume = 85;
    [ObservableProperty] private bool keyTonesEnabled = true;
    [ObservableProperty] private bool ringbackEnabled = true;
    [ObservableProperty] private bool incomingRingtoneEnabled = true;
    [ObservableProperty] private bool startWithSystem = true;
    [ObservableProperty] private bool hasVideo;
    [ObservableProperty] private string remoteName = string.Empty;
    [ObservableProperty] private string remoteNumber = string.Empty;
    [ObservableProperty] private string callDuration = "00:00";
    [ObservableProperty] private string callStatusText = "Preparando chamada";
    [ObservableProperty] private string activeExtension = "Nenhum ramal ativado";
    [ObservableProperty] private string activeName = BrandingInfo.DesktopName;
    [ObservableProperty] private SipAccountStatus? selectedSipAccount;
    [ObservableProperty] private bool canSwitchAccount = true;
    [ObservableProperty] private string accountsSummary = "Nenhuma conta SIP";
    [ObservableProperty] private string incomingAccountText = BrandingInfo.SecureCallText;
    [ObservableProperty] private string quickContactName = string.Empty;
    [ObservableProperty] private string quickContactNumber = string.Empty;
    [ObservableProperty] private string quickContactDepartment = string.Empty;
    [ObservableProperty] private bool hasQuickContacts;
    [ObservableProperty] private string selectedSection = "Teclado";
    [ObservableProperty] private bool isDialerVisible = true;
    [ObservableProperty] private bool isContactsVisible;
    [ObservableProperty] private bool isRecentsVisible;
    [ObservableProperty] private bool hasRecentCalls;
    [ObservableProperty] private bool isActivationOpen;
    [ObservableProperty] private bool isSettingsOpen;
    [ObservableProperty] private bool isRamalDisconnectConfirmationVisible;
    [ObservableProperty] private bool activationBusy;
    [ObservableProperty] private string activationCompanyCode = string.Empty;
    [ObservableProperty] private string activationDeviceName = $"{Environment.MachineName} · Desktop";
    [ObservableProperty] private string activationCode = string.Empty;
    [ObservableProperty] private string activationMessage = "Informe o código da empresa para solicitar um ramal.";
    [ObservableProperty] private string activationStageText = "ETAPA 1 DE 3 · IDENTIFICAR EMPRESA";
    [ObservableProperty] private string activationCountdown = string.Empty;
    [ObservableProperty] private bool activationWaiting;
    [ObservableProperty] private bool manualLoginVisible;
    [ObservableProperty] private string manualServer = "voice.jbmtelecom.example";
    [ObservableProperty] private string manualUser = string.Empty;
    [ObservableProperty] private string manualPassword = string.Empty;
    [ObservableProperty] private string manualName = string.Empty;
    [ObservableProperty] private bool manualTls = true;
    [ObservableProperty] private string manualTransport = "TLS + SRTP";
    [ObservableProperty] private string notification = string.Empty;
    [ObservableProperty] private bool notificationVisible;
    [ObservableProperty] private AudioEndpoint? selectedInput;
    [ObservableProperty] private AudioEndpoint? selectedOutput;
    [ObservableProperty] private string audioDevicesStatus = "Procurando dispositivos de áudio…";
    [ObservableProperty] private bool audioDevicesRefreshing;
    [ObservableProperty] private string securityText = "TLS + SRTP";
    [ObservableProperty] private string manualLoginStatus = "Use uma conta SIP de qualquer PABX compatível.";
    [ObservableProperty] private string voiceLevelText = "AGUARDANDO VOZ";
    [ObservableProperty] private string latencyText = "LATÊNCIA —";
    [ObservableProperty] private string lossText = "PERDA —";
    [ObservableProperty] private string qualityText = "MOTOR PRONTO";
    [ObservableProperty] private double eq1 = 8;
    [ObservableProperty] private double eq2 = 12;
    [ObservableProperty] private double eq3 = 9;
    [ObservableProperty] private double eq4 = 15;
    [ObservableProperty] private double eq5 = 10;
    [ObservableProperty] private double eq6 = 13;
    [ObservableProperty] private double eq7 = 8;
    [ObservableProperty] private double eq8 = 11;

    /// <summary>
    /// Parameterless constructor that wires the default engine, a provisioning client whose HTTP
    /// requests time out after 25 seconds, and the credential store.
    /// </summary>
    public MainViewModel() : this(new LinphoneSoftphoneService(), new ProvisioningClient(new HttpClient { Timeout = TimeSpan.FromSeconds(25) }), new SecureCredentialStore())
    {
    }

    public MainViewModel(ISoftphoneService softphone, ProvisioningClient provisioning, SecureCredentialStore credentialStore)
    {
        _softphone = softphone;
        _provisioning = provisioning;
        _credentialStore = credentialStore;
        // Saved preferences are written straight into the backing fields rather than through the
        // properties. This keeps the generated change hooks from pushing values to an engine that
        // is not yet initialised and from saving them straight back; `ApplyAudioPreferences` sends
        // them to the engine later.
        var preferences = DesktopPreferencesStore.Load();
        speakerVolume = preferences.SpeakerVolume;
        microphoneVolume = preferences.MicrophoneVolume;
        keyTonesEnabled = preferences.KeyTonesEnabled;
        ringbackEnabled = preferences.RingbackEnabled;
        incomingRingtoneEnabled = preferences.IncomingRingtoneEnabled;
        startWithSystem = preferences.StartWithSystem;
        isDoNotDisturb = preferences.DoNotDisturb;
        _preferredInputDeviceId = preferences.InputDeviceId;
        _preferredOutputDeviceId = preferences.OutputDeviceId;
        // History is loaded and displayed before any engine event can arrive, so calls ending
        // early in the session are added to the saved list rather than replacing it.
        _recentCallEntries.AddRange(RecentCallStore.Load());
        RefreshRecentCalls();
        // The handlers are attached before initialisation starts, so no snapshot posted while the
        // engine starts up is missed.
        _softphone.StateChanged += SoftphoneStateChanged;
        _softphone.AccountsChanged += SoftphoneAccountsChanged;
        // One-second tick that refreshes the call duration and the activation countdown.
        _callTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, (_, _) => UpdateTimers());
        _callTimer.Start();
        // A 120 ms tick at background priority drives the voice-level bars and the link-quality
        // texts.
        _telemetryTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background, (_, _) => UpdateTelemetry());
        _telemetryTimer.Start();
        // Started without awaiting. `InitializeAsync` catches its own exceptions and shows them as
        // the status, so nothing escapes the constructor.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            await Task.Delay(120);
            // Preview path: two sample accounts, sample contacts and status values, with optional
            // flags that open settings or simulate incoming and video calls. It returns before any
            // engine or credential-store work.
            if (_previewMode)
            {
                var credentials = new SipCredentials("voice.jbmtelecom.example", "200", string.Empty, true, "PELROBEX Principal", "tls");
                var profile = new SipAccountProfile(
                    "preview-pelrobex",
                    "PELROBEX Principal",
                    credentials,
                    [new ContactItem("Recepção","200","Atendimento","RE","#28D7B1"),new ContactItem("Comercial","204","Vendas","CO","#52C8FF")]);
                var second = new SipAccountProfile("preview-briririo", "BririRio", new SipCredentials("sip.briririo.example", "801", string.Empty, false, "BririRio", "udp"), []);
                _vault = new SipAccountVault([profile, second], profile.Id);
                RefreshAccountStatuses([
                    new SipAccountStatus(profile.Id, profile.Label, "200", credentials.Server, DesktopRegistrationState.Online, "Online", true),
                    new SipAccountStatus(second.Id, second.Label, "801", second.Credentials.Server, DesktopRegistrationState.Online, "Online", false)]);
                RefreshQuickContacts(profile);
                StatusText = "Prévia visual"; StatusDetail = "Telefonia não iniciada neste modo"; StatusBrush = Brush.Parse("#52C8FF");
                RefreshDevices();
                // Each preview flag is active only when its variable is exactly "1".
                IsSettingsOpen = Environment.GetEnvironmentVariable("PRIRETRA_PREVIEW_SETTINGS") == "1";
                if (Environment.GetEnvironmentVariable("PRIRETRA_PREVIEW_INCOMING") == "1")
                {
                    await Task.Delay(800);
                    RemoteName = "Chamada de teste"; RemoteNumber = "206"; IsIncoming = true; IsInCall = true; CallStatusText = "Chamada recebida";
                }
                if (Environment.GetEnvironmentVariable("PRIRETRA_PREVIEW_VIDEO") == "1")
                {
                    RemoteName = "Videochamada de teste";
                    RemoteNumber = "206";
                    IsInCall = true;
                    HasVideo = true;
                    CallStatusText = "Videochamada em andamento";
                }
                // The simulated call states must be reflected in dial-pad availability, because no
                // engine snapshot will ever arrive to do it.
                UpdateDialAvailability();
                return;
            }

            // A failing autostart entry must not keep the engine from starting.
            try { AutoStartService.SetEnabled(StartWithSystem); } catch { }
            // Do-not-disturb goes first, so the engine's first snapshot already carries it. Engine
            // initialisation runs off the UI thread; audio preferences and devices are applied only
            // after it completes.
            _softphone.SetDoNotDisturb(IsDoNotDisturb);
            // Engine start-up runs on a thread-pool thread so the window stays responsive.
            await Task.Run(_softphone.Initialize);
            ApplyAudioPreferences();
            RefreshDevices();
            // The vault is reloaded from the store here. With no accounts, the window stays in the
            // "ready to activate" state and nothing is registered.
            _vault = await _credentialStore.LoadVaultAsync();
            if (_vault.Accounts.Count == 0)
            {
                // The snapshots the engine posted while starting run first, so they can't
                // overwrite this status afterwards.
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
                StatusText = "Pronto para ativar";
                StatusDetail = "Use o código da empresa ou configuração manual";
                StatusBrush = Brush.Parse("#F2B84B");
                return;
            }
            // `ActiveProfile` falls back to the first account when the saved active id matches
            // none of them.
            var selected = ActiveProfile();
            if (selected is not null)
            {
                ApplyIdentity(selected.Credentials);
                RefreshQuickContacts(selected);
            }
            // All stored accounts are handed to the engine together with the one used for outgoing
            // calls; its registration results come back through the two event handlers.
            await _softphone.ConfigureAccountsAsync(_vault.Accounts, _vault.ActiveAccountId);
        }
        catch (Exception exception)
        {
            StatusText = "Telefonia indisponível";
            StatusDetail = exception.Message;
            StatusBrush = Brush.Parse("#FF6584");
            ShowNotification(exception.Message);
        }
    }

    /// <summary>
    /// Mirrors an engine snapshot into the bound properties. `Post` queues the work on the UI
    /// thread, so the engine may raise the event from any thread.
    /// </summary>
    private void SoftphoneStateChanged(object? sender, SoftphoneSnapshot snapshot)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Only these four states count as a call in progress; any other call state is treated
            // as no call, which finalises the history record and resets the call modes below.
            var callIsActive = snapshot.Call is DesktopCallState.Outgoing or DesktopCallState.Ringing or DesktopCallState.Connected or DesktopCallState.Paused;
            // Runs before `IsInCall` changes, using only the snapshot and the call-tracking
            // fields.
            TrackRecentCall(snapshot, callIsActive);
            IsOnline = snapshot.Registration == DesktopRegistrationState.Online;
            StatusText = snapshot.Registration switch
            {
                DesktopRegistrationState.Online => "Online",
                DesktopRegistrationState.Connecting => "Conectando",
                DesktopRegistrationState.Failed => "Atenção necessária",
                _ => "Offline"
            };
            StatusDetail = snapshot.Status;
            StatusBrush = Brush.Parse(snapshot.Registration switch
            {
                DesktopRegistrationState.Online => "#28D7B1",
                DesktopRegistrationState.Connecting => "#52C8FF",
                DesktopRegistrationState.Failed => "#FF6584",
                _ => "#F2B84B"
            });
            IsIncoming = snapshot.IsIncoming;
            IsInCall = callIsActive;
            // Switching accounts and capturing a queued call are both blocked during a call; queue
            // capture also needs a registered account.
            CanSwitchAccount = !IsInCall;
            CanCaptureQueue = IsOnline && !IsInCall;
            IncomingAccountText = string.IsNullOrWhiteSpace(snapshot.LocalAccountLabel)
                ? BrandingInfo.SecureCallText
                : "Recebida em " + snapshot.LocalAccountLabel;
            CallStatusText = snapshot.Call switch
            {
                DesktopCallState.Outgoing => "Chamando…",
                DesktopCallState.Ringing => snapshot.IsIncoming ? "Chamada recebida" : "Tocando…",
                DesktopCallState.Connected => snapshot.HasVideo ? "Videochamada em andamento" : "Em ligação",
                DesktopCallState.Paused => "Chamada em espera",
                _ => "Preparando chamada"
            };
            IsMuted = snapshot.IsMuted;
            IsHeld = snapshot.IsHeld;
            IsDoNotDisturb = snapshot.IsDoNotDisturb;
            IsRecording = snapshot.IsRecording;
            HasVideo = snapshot.HasVideo;
            RemoteName = snapshot.RemoteName;
            RemoteNumber = snapshot.RemoteNumber;
            if (snapshot.Call == DesktopCallState.Connected)
            {
                // `??=` keeps the first connect time, so later Connected snapshots, for example
                // after resuming from hold, do not restart the duration display.
                _callStartedAt ??= DateTimeOffset.Now;
            }
            // When the call ends, the timer source is cleared and any pending conference or
            // transfer dialling mode is dropped, so the next call starts in normal mode.
            if (!IsInCall)
            {
                _callStartedAt = null;
                CallDuration = "00:00";
                IsConferenceDialMode = false;
                IsTransferMode = false;
            }
            UpdateDialAvailability();
            // Devices are re-read after every snapshot, so lists reflect endpoints the engine
            // reports as appearing or disappearing.
            RefreshDevices();
        });
    }

    private void SoftphoneAccountsChanged(object? sender, IReadOnlyList<SipAccountStatus> accounts)
    {
        // The account list is rebuilt on the UI thread because it updates collections bound to the
        // view.
        Dispatcher.UIThread.Post(() => RefreshAccountStatuses(accounts));
    }

    [RelayCommand]
    private void AppendDigit(string digit)
    {
        if (string.IsNullOrWhiteSpace(digit)) return;
        DialNumber += digit;
        try { _softphone.PlayKeyTone(digit[0]); } catch { }
        if (IsInCall) _softphone.SendDtmf(digit[0]);
    }

    /// <summary>
    /// Gives feedback for text typed into the dial box without changing `DialNumber`. Only digits,
    /// '#' and '*' are used, so "12a#" plays 1, 2 and #, and the same characters are sent as DTMF
    /// during a call, with each failure ignored.
    /// </summary>
    public void PlayTypedKeyTones(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        foreach (var character in text.Where(character => char.IsDigit(character) || character is '#' or '*'))
        {
            try { _softphone.PlayKeyTone(character); } catch { }
            if (IsInCall)
            {
                try { _softphone.SendDtmf(character); } catch { }
            }
        }
    }

    [RelayCommand]
    private void Backspace() { if (DialNumber.Length > 0) DialNumber = DialNumber[..^1]; }
    [RelayCommand]
    private void ClearNumber() => DialNumber = string.Empty;
    [RelayCommand]
    private void StartAudioCall() => StartCall(false);
    [RelayCommand]
    private void StartVideoCall() => StartCall(true);

    private void StartCall(bool video)
    {
        // A blank number is ignored. The number is cleared only after `Call` returns, so a failed
        // call keeps it in the box for another attempt.
        try { if (string.IsNullOrWhiteSpace(DialNumber)) return; _softphone.Call(DialNumber, video); DialNumber = string.Empty; }
        catch (Exception exception) { ShowNotification(exception.Message); }
    }
    [RelayCommand]
    private void CallContact(ContactItem? contact)
    {
        if (contact is null) return;
        DialNumber = contact.Number;
        ShowSection("Teclado");
        StartCall(false);
    }
    [RelayCommand]
    private void AnswerAudio() { try { _softphone.Answer(false); } catch (Exception exception) { ShowNotification(exception.Message); } }
    [RelayCommand]
    private void AnswerVideo() { try { _softphone.Answer(true); } catch (Exception exception) { ShowNotification(exception.Message); } }
    [RelayCommand]
    private void Decline() => _softphone.Decline();
    [RelayCommand]
    private void Hangup() => _softphone.Hangup();
    [RelayCommand]
    private void ToggleMute() => _softphone.ToggleMute();
    [RelayCommand]
    private void ToggleHold() { try { _softphone.ToggleHold(); } catch (Exception exception) { ShowNotification(exception.Message); } }

    [RelayCommand]
    private void CaptureQueueCall()
    {
        try
        {
            if (!IsOnline)
                throw new InvalidOperationException("Ative uma conta SIP antes de capturar uma chamada.");
            if (IsInCall)
                throw new InvalidOperationException("Finalize a chamada atual antes de capturar outra chamada da fila.");

            _softphone.Call("*8", false);
            DialNumber = string.Empty;
            ShowNotification("Captura *8 enviada ao PABX.");
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
    }

    [RelayCommand]
    private void ToggleDoNotDisturb()
    {
        try
        {
            var enabled = !IsDoNotDisturb;
            _softphone.SetDoNotDisturb(enabled);
            IsDoNotDisturb = enabled;
            SavePreferences();
            ShowNotification(enabled
                ? "Não Perturbe ativado. Novas chamadas serão recusadas como ocupado."
                : "Não Perturbe desativado. Chamadas voltarão a tocar normalmente.");
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
    }
    [RelayCommand]
    private void StartConference()
    {
        try
        {
            _softphone.StartConference();
            IsConferenceDialMode = false;
            UpdateDialAvailability();
            ShowNotification("Conferência iniciada com as chamadas ativas.");
        }
        catch (InvalidOperationException exception) when (IsInCall)
        {
            try
            {
                if (!IsHeld)
                    _softphone.ToggleHold();
                IsConferenceDialMode = true;
                DialNumber = string.Empty;
                UpdateDialAvailability();
                ShowNotification("Primeira chamada em espera. Digite o outro número, faça a chamada e pressione CONF novamente para unir todos.");
            }
            catch
            {
                ShowNotification(exception.Message);
            }
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
    }
    [RelayCommand]
    private void TransferCall()
    {
        if (!IsInCall)
        {
            ShowNotification("Inicie ou atenda uma chamada antes de transferir.");
            return;
        }

        if (!IsTransferMode)
        {
            IsTransferMode = true;
            IsConferenceDialMode = false;
            DialNumber = string.Empty;
            UpdateDialAvailability();
            ShowNotification("Digite o ramal ou telefone de destino e pressione TRANSFERIR novamente.");
            return;
        }

        try
        {
            // The dial text is passed as typed; on failure transfer mode stays on, so the user can
            // correct the number and press again.
            _softphone.Transfer(DialNumber);
            IsTransferMode = false;
            DialNumber = string.Empty;
            UpdateDialAvailability();
            ShowNotification("Transferência enviada ao destino.");
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
    }
    [RelayCommand]
    private void ToggleRecording() { try { ShowNotification(_softphone.ToggleRecording()); } catch (Exception exception) { ShowNotification(exception.Message); } }
    [RelayCommand]
    private void PreviewKeyTone() { try { _softphone.PlayKeyTone('5'); } catch (Exception exception) { ShowNotification(exception.Message); } }
    [RelayCommand]
    private void ShowSection(string section)
    {
        SelectedSection = section ?? "Teclado";
        IsDialerVisible = SelectedSection == "Teclado";
        IsContactsVisible = SelectedSection == "Contatos";
        IsRecentsVisible = SelectedSection == "Recentes";
    }
    [RelayCommand]
    private void OpenActivation()
    {
        _returnToSettingsAfterActivation = IsSettingsOpen;
        IsSettingsOpen = false;
        IsActivationOpen = true;
        ManualLoginVisible = false;
        ActivationStageText = "ETAPA 1 DE 3 · IDENTIFICAR EMPRESA";
        ActivationMessage = "Informe o código da empresa para solicitar um ramal.";
    }

    [RelayCommand]
    private async Task ToggleRamalAsync()
    {
        if (RamalActionBusy)
            return;

        RamalActionBusy = true;
        try
        {
            if (IsOnline)
            {
                // Disconnecting leaves the stored vault untouched, so a later press can reconnect
                // without activating again.
                _softphone.Disconnect();
                ShowNotification("Ramal desligado. Suas configurações continuam protegidas neste computador.");
                return;
            }

            // Reconnecting reloads the vault from disk; an empty vault sends the user to
            // activation instead.
            _vault = await _credentialStore.LoadVaultAsync();
            if (_vault.Accounts.Count == 0)
            {
                OpenActivation();
                return;
            }

            var selected = ActiveProfile();
            if (selected is not null)
            {
                ApplyIdentity(selected.Credentials);
                RefreshQuickContacts(selected);
            }
            await _softphone.ConfigureAccountsAsync(_vault.Accounts, _vault.ActiveAccountId);
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
        finally
        {
            RamalActionBusy = false;
        }
    }

    [RelayCommand]
    private async Task CloseActivationAsync()
    {
        await CancelPendingActivationAsync();
        ResetActivation();
        CloseActivationAndReturn();
    }

    [RelayCommand]
    private async Task CancelActivationRequestAsync()
    {
        await CancelPendingActivationAsync();
        ResetActivation();
        ActivationStageText = "ETAPA 1 DE 3 · IDENTIFICAR EMPRESA";
        ActivationMessage = "Solicitação cancelada. Você pode gerar um novo código quando quiser.";
    }
    [RelayCommand]
    private async Task RequestActivationAsync()
    {
        if (string.IsNullOrWhiteSpace(ActivationCompanyCode)) { ActivationMessage = "Informe o código da empresa."; return; }
        if (string.IsNullOrWhiteSpace(ActivationDeviceName))
            ActivationDeviceName = Environment.MachineName + " · " + (OperatingSystem.IsMacOS() ? "Mac" : "Windows");
        // The code is trimmed and upper-cased before it is sent, so " ab12 " becomes "AB12" both
        // on screen and in the request.
        ActivationCompanyCode = ActivationCompanyCode.Trim().ToUpperInvariant();
        // Only one request is active at a time; the earlier one is cancelled locally and on the
        // server before the new one is created.
        await CancelPendingActivationAsync();
        ActivationBusy = true;
        ActivationStageText = "ETAPA 1 DE 3 · VALIDANDO EMPRESA";
        ActivationMessage = "Solicitando autorização ao PABX…";
        _activationCancellation = new CancellationTokenSource();
        try
        {
            _activation = await _provisioning.CreateAsync(ActivationCompanyCode, ActivationDeviceName, _activationCancellation.Token);
            ActivationCode = _activation.Code;
            ActivationWaiting = true;
            ActivationStageText = "ETAPA 2 DE 3 · APROVAÇÃO DO RAMAL";
            ActivationMessage = "Aguardando o administrador escolher e aprovar o ramal no painel.";
            await PollActivationAsync(_activation, _activationCancellation.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            ActivationStageText = "NÃO FOI POSSÍVEL SOLICITAR";
            ActivationMessage = exception.Message;
        }
        finally { ActivationBusy = false; }
    }

    /// <summary>
    /// Polls the request every 5 seconds until it reaches a final state, its `ExpiresAt` passes or
    /// the token is cancelled. Network errors and HTTP timeouts are retried; any other exception
    /// propagates to `RequestActivationAsync`.
    /// </summary>
    private async Task PollActivationAsync(ActivationRequest request, CancellationToken ct)
    {
        ActivationPoll? result = null;
        var transientFailures = 0;
        while (!ct.IsCancellationRequested && DateTimeOffset.Now < request.ExpiresAt)
        {
            // 0 means the poll returned a result, 1 a network error, and 2 a timeout. A
            // `TaskCanceledException` counts as a timeout only when the token itself was not
            // cancelled.
            var transientFailureKind = 0;
            try
            {
                result = await _provisioning.PollAsync(request, ct);
                // The retry counter resets after any successful poll, so back-off starts again at
                // the shortest wait.
                transientFailures = 0;
            }
            catch (HttpRequestException)
            {
                transientFailureKind = 1;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                transientFailureKind = 2;
            }

            switch (transientFailureKind)
            {
                case 1:
                    ActivationMessage = $"Internet instável. Reconectando automaticamente (tentativa {++transientFailures})…";
                    // The back-off is min(10, 3 + failures) seconds: 4 s after the first failure,
                    // 5 s after the second, and 10 s from the seventh onwards. Cancelling during
                    // the wait ends the loop through `OperationCanceledException`.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, 3 + transientFailures)), ct);
                    continue;
                case 2:
                    ActivationMessage = $"O servidor demorou a responder. Tentando novamente ({++transientFailures})…";
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, 3 + transientFailures)), ct);
                    continue;
            }

            // On approval the credentials are saved into the vault and made active, and the engine
            // is reconfigured. The server is acknowledged on a best-effort basis, so a failed
            // acknowledgement does not undo a working account.
            if (result.State == "approved" && result.Credentials is not null)
            {
                ActivationStageText = "ETAPA 3 DE 3 · CONECTANDO O RAMAL";
                ActivationMessage = "Ramal aprovado. Protegendo credenciais…";
                var profile = await UpsertAccountAsync(result.Credentials);
                await _softphone.ConfigureAccountsAsync(_vault.Accounts, profile.Id, ct);
                try { await _provisioning.AcknowledgeAsync(request, ct); } catch { }
                ApplyIdentity(result.Credentials);
                RefreshQuickContacts(profile);
                ActivationMessage = $"Ativação concluída. O ramal {result.Credentials.Username} foi adicionado ao {SmartLineName}.";
                ActivationWaiting = false;
                // A short pause keeps the success message visible before the wizard resets and
                // closes.
                await Task.Delay(850, ct);
                ResetActivation();
                CloseActivationAndReturn();
                return;
            }

            // Final non-success states end polling. A rejection shows the server's own message
            // when one is supplied.
            if (result.State is "rejected" or "expired" or "cancelled")
            {
                ActivationStageText = "ATIVAÇÃO NÃO CONCLUÍDA";
                ActivationMessage = result.State switch
                {
                    "rejected" when !string.IsNullOrWhiteSpace(result.Message) => result.Message,
                    "rejected" => "A solicitação foi recusada pelo administrador.",
                    "expired" => "O código expirou. Gere um novo.",
                    _ => "Solicitação cancelada."
                };
                ActivationWaiting = false;
                return;
            }

            // Any other state means the request is still pending. `result` is cleared so the next
            // iteration cannot reuse an old answer.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            result = null;
        }

        // The loop ended because the expiry time passed rather than through cancellation, so the
        // expiry message is shown.
        if (!ct.IsCancellationRequested)
        {
            ActivationStageText = "CÓDIGO EXPIRADO";
            ActivationMessage = "O código expirou. Gere um novo para continuar.";
            ActivationWaiting = false;
        }
    }

    /// <summary>
    /// Closes the wizard and reopens settings only if activation was launched from there, clearing
    /// the flag so it applies once.
    /// </summary>
    private void CloseActivationAndReturn()
    {
        IsActivationOpen = false;
        if (!_returnToSettingsAfterActivation)
            return;

        _returnToSettingsAfterActivation = false;
        IsSettingsOpen = true;
    }

    /// <summary>
    /// Cancelling the token first stops the local poll loop. The server withdrawal uses
    /// `CancellationToken.None` so that cancellation does not abort it too, and its failure is
    /// ignored. `_activation` stays set until `ResetActivation` runs.
    /// </summary>
    private async Task CancelPendingActivationAsync()
    {
        _activationCancellation?.Cancel();
        if (_activation is null)
            return;

        try
        {
            await _provisioning.CancelAsync(_activation, CancellationToken.None);
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task ManualLoginAsync()
    {
        if (string.IsNullOrWhiteSpace(ManualServer) || string.IsNullOrWhiteSpace(ManualUser) || string.IsNullOrWhiteSpace(ManualPassword))
        {
            ActivationMessage = "Preencha servidor, conta SIP e senha.";
            ManualLoginStatus = ActivationMessage;
            return;
        }
        ActivationBusy = true;
        ManualLoginStatus = "Conectando ao servidor SIP…";
        try
        {
            // Any label other than "TCP" or "UDP", including "TLS + SRTP", maps to "tls". `UseTls`
            // is true only for that case.
            var transport = ManualTransport switch
            {
                "TCP" => "tcp",
                "UDP" => "udp",
                _ => "tls"
            };
            var credentials = new SipCredentials(ManualServer, ManualUser, ManualPassword, transport == "tls", ManualName, transport);
            // Refused during a call, because reconfiguring accounts would affect the live one.
            if (IsInCall)
                throw new InvalidOperationException("Finalize a chamada antes de adicionar outra conta SIP.");

            var profile = await UpsertAccountAsync(credentials);
            await _softphone.ConfigureAccountsAsync(_vault.Accounts, profile.Id);
            ApplyIdentity(credentials);
            RefreshQuickContacts(profile);
            IsActivationOpen = false;
            IsSettingsOpen = false;
            ResetActivation();
            ManualPassword = string.Empty;
            ManualLoginStatus = $"Conta adicionada ao {SmartLineName} e protegida neste computador.";
            ShowNotification($"Conta {profile.Label} adicionada. Todas as contas continuam prontas para receber chamadas.");
        }
        catch (Exception exception) { ActivationMessage = exception.Message; ManualLoginStatus = exception.Message; ShowNotification(exception.Message); }
        finally { ActivationBusy = false; }
    }
    [RelayCommand]
    private void ToggleManualLogin() => ManualLoginVisible = !ManualLoginVisible;

    [RelayCommand]
    private void PrepareNewSipAccount()
    {
        ManualServer = string.Empty;
        ManualUser = string.Empty;
        ManualPassword = string.Empty;
        ManualName = string.Empty;
        ManualTransport = "TLS + SRTP";
        ManualLoginStatus = "Preencha os dados da nova conta SIP.";
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        IsRamalDisconnectConfirmationVisible = false;
        IsSettingsOpen = true;
        _vault = await _credentialStore.LoadVaultAsync();
        var profile = ActiveProfile();
        if (profile is not null)
        {
            var credentials = profile.Credentials;
            ManualServer = credentials.Server;
            ManualUser = credentials.Username;
            ManualName = credentials.DisplayName;
            ManualTls = credentials.UseTls;
            ManualTransport = NormalizeTransportLabel(credentials);
            ManualPassword = string.Empty;
        }
        _ = RefreshAudioDevicesAsync();
    }

    [RelayCommand]
    private void CloseSettings()
    {
        IsRamalDisconnectConfirmationVisible = false;
        IsSettingsOpen = false;
    }

    [RelayCommand]
    private void RequestRamalDisconnect()
    {
        if (!IsOnline)
            return;

        if (IsInCall)
        {
            ShowNotification("Encerre a chamada antes de desligar os ramais deste computador.");
            return;
        }

        IsRamalDisconnectConfirmationVisible = true;
    }

    [RelayCommand]
    private void CancelRamalDisconnect()
    {
        IsRamalDisconnectConfirmationVisible = false;
    }

    [RelayCommand]
    private async Task ConfirmRamalDisconnectAsync()
    {
        if (!IsOnline || IsInCall)
            return;

        IsRamalDisconnectConfirmationVisible = false;
        await ToggleRamalAsync();
    }

    [RelayCommand]
    private async Task RefreshAudioDevicesAsync()
    {
        if (AudioDevicesRefreshing)
            return;

        AudioDevicesRefreshing = true;
        AudioDevicesStatus = "Atualizando microfones e saídas…";
        try
        {
            if (!_previewMode)
                await Task.Run(_softphone.ReloadAudioDevices);
            await Task.Delay(180);
            RefreshDevices();
            AudioDevicesStatus = BuildAudioDevicesStatus();
        }
        catch (Exception exception)
        {
            AudioDevicesStatus = "Não foi possível atualizar os dispositivos.";
            ShowNotification(exception.Message);
        }
        finally
        {
            AudioDevicesRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task ForgetAccountAsync()
    {
        if (IsInCall)
        {
            ShowNotification("Finalize a chamada antes de remover uma conta SIP.");
            return;
        }

        var selected = ActiveProfile();
        if (selected is null)
            return;

        var remaining = _vault.Accounts.Where(a => a.Id != selected.Id).ToArray();
        var nextId = remaining.FirstOrDefault()?.Id ?? string.Empty;
        var previousVault = _vault;
        _vault = new SipAccountVault(remaining, nextId);
        try
        {
            await _credentialStore.SaveVaultAsync(_vault);
            await _softphone.ConfigureAccountsAsync(remaining, nextId);
        }
        catch (Exception exception)
        {
            _vault = previousVault;
            ShowNotification(exception.Message);
            return;
        }
        // This is the same account chosen as `nextId` above, so the displayed identity matches the
        // engine's new active account.
        var selectedReplacement = remaining.FirstOrDefault();
        if (selectedReplacement is not null)
        {
            ApplyIdentity(selectedReplacement.Credentials);
            RefreshQuickContacts(selectedReplacement);
        }
        else
        {
            ActiveExtension = "Nenhum ramal ativado";
            ActiveName = BrandingInfo.DesktopName;
            Contacts.Clear();
            HasQuickContacts = false;
            IsSettingsOpen = false;
        }
        ShowNotification($"Conta {selected.Label} removida deste computador.");
    }

    [RelayCommand]
    private async Task AddQuickContactAsync()
    {
        var name = QuickContactName.Trim();
        var number = new string(QuickContactNumber.Where(c => char.IsDigit(c) || c is '#' or '*' or '+').ToArray());
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(number))
        {
            ShowNotification("Informe o nome e o número do contato rápido.");
            return;
        }

        var profile = ActiveProfile();
        if (profile is null)
        {
            ShowNotification("Selecione uma conta SIP antes de adicionar contatos.");
            return;
        }

        // Initials are the upper-cased first letters of the first two words, so "ana maria souza"
        // gives "AM"; "CT" is used only if this comes out blank.
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(part => char.ToUpperInvariant(part[0])));
        if (string.IsNullOrWhiteSpace(initials))
            initials = "CT";

        // The colour index is the name-and-number hash with the sign bit masked off, modulo 6.
        // `HashCode.Combine` is seeded per process, so the colour is fixed once it is stored with
        // the contact rather than being recomputed.
        string[] colors = ["#28D7B1", "#52C8FF", "#A984FF", "#FFB84D", "#F56C9C", "#65D6A5"];
        var contact = new ContactItem(
            name,
            number,
            string.IsNullOrWhiteSpace(QuickContactDepartment) ? "Contato rápido" : QuickContactDepartment.Trim(),
            initials,
            colors[(HashCode.Combine(name, number) & int.MaxValue) % colors.Length]);

        // A contact with the same number is replaced, and the new entry goes to the end of the
        // list.
        var contacts = profile.Contacts
            .Where(c => c.Number != number)
            .Append(contact)
            .ToArray();

        await ReplaceProfileAsync(profile with { QuickContacts = contacts });
        QuickContactName = string.Empty;
        QuickContactNumber = string.Empty;
        QuickContactDepartment = string.Empty;
        ShowNotification($"{name} foi adicionado aos contatos rápidos de {profile.Label}.");
    }

    [RelayCommand]
    private async Task RemoveQuickContactAsync(ContactItem? contact)
    {
        var profile = ActiveProfile();
        if (profile is null || contact is null)
            return;

        var contacts = profile.Contacts.Where(c => c != contact).ToArray();
        await ReplaceProfileAsync(profile with { QuickContacts = contacts });
        ShowNotification($"{contact.Name} foi removido dos contatos rápidos de {profile.Label}.");
    }

    /// <summary>
    /// Switches the account used for outgoing calls. The vault and identity are updated first, then
    /// the engine and store outside preview mode. On failure the previous active id and identity
    /// are restored, and the list is rebuilt from the engine so the picker moves back to the
    /// account in use.
    /// </summary>
    private async Task SelectSipAccountAsync(SipAccountStatus account)
    {
        var previousAccountId = _vault.ActiveAccountId;
        try
        {
            if (IsInCall)
                throw new InvalidOperationException("Finalize a chamada antes de trocar a conta de saída.");

            _vault = _vault with { ActiveAccountId = account.Id };
            var selected = ActiveProfile();
            if (selected is not null)
            {
                ApplyIdentity(selected.Credentials);
                RefreshQuickContacts(selected);
            }

            if (!_previewMode)
            {
                _softphone.SelectAccount(account.Id);
                await _credentialStore.SaveVaultAsync(_vault);
            }

            ShowNotification($"As próximas chamadas sairão por {account.Label}.");
        }
        catch (Exception exception)
        {
            _vault = _vault with { ActiveAccountId = previousAccountId };
            var previous = ActiveProfile();
            if (previous is not null)
            {
                ApplyIdentity(previous.Credentials);
                RefreshQuickContacts(previous);
            }
            ShowNotification(exception.Message);
            // `RefreshAccountStatuses` sets `_changingAccountSelection`, so resetting the picker
            // here does not start another switch.
            RefreshAccountStatuses(_softphone.Accounts);
        }
    }

    [RelayCommand]
    private void DismissNotification() => NotificationVisible = false;

    /// <summary>
    /// Native window handles for remote and local video are passed to the engine unchanged.
    /// </summary>
    public void AttachVideoWindows(nint remoteWindow, nint previewWindow)
    {
        _softphone.SetVideoWindows(remoteWindow, previewWindow);
    }

    /// <summary>
    /// Gives the engine a host window together with the height of its toolbar.
    /// </summary>
    public void AttachVideoHostWindow(nint hostWindow, int toolbarHeight)
    {
        _softphone.SetVideoHostWindow(hostWindow, toolbarHeight);
    }

    public void DetachVideoHostWindow()
    {
        // Zero handles detach video; errors are ignored so closing a window never fails.
        try { _softphone.SetVideoHostWindow(0, 0); } catch { }
    }

    public void HangupFromVideoWindow()
    {
        try { _softphone.Hangup(); }
        catch (Exception exception) { ShowNotification(exception.Message); }
    }

    /// <summary>
    /// Called from the video window's invite field. The notification only confirms that the
    /// invitation was sent.
    /// </summary>
    public void InviteConferenceFromVideoWindow(string destination)
    {
        try
        {
            _softphone.InviteToConference(destination);
            ShowNotification($"Chamando {destination}. A conferência será formada quando atender.");
        }
        catch (Exception exception)
        {
            ShowNotification(exception.Message);
        }
    }

    public void DetachVideoWindows()
    {
        try { _softphone.SetVideoWindows(0, 0); } catch { }
    }

    /// <summary>
    /// Rebuilds both device lists while keeping the user's choice. It takes the current selection
    /// or the saved preference, splits endpoints by capability (a device that can both record and
    /// play appears in both lists), adds placeholder defaults when a list is empty, and reselects
    /// by id or falls back to the first entry.
    /// </summary>
    private void RefreshDevices()
    {
        var inputId = SelectedInput?.Id ?? _preferredInputDeviceId;
        var outputId = SelectedOutput?.Id ?? _preferredOutputDeviceId;
        var sourceEndpoints = _softphone.AudioDevices;
        // Preview mode lists the system's active endpoints directly, because the engine is never
        // started.
        if (_previewMode) sourceEndpoints = WindowsAudioDeviceCatalog.GetActiveEndpoints();

        _loadingAudioDevices = true;
        try
        {
            InputDevices.Clear();
            OutputDevices.Clear();
            foreach (var endpoint in sourceEndpoints)
            {
                if (endpoint.CanRecord)
                    InputDevices.Add(endpoint);
                if (endpoint.CanPlay)
                    OutputDevices.Add(endpoint);
            }
            if (InputDevices.Count == 0) InputDevices.Add(new AudioEndpoint("windows-default-input", "Padrão do Windows", true, false));
            if (OutputDevices.Count == 0) OutputDevices.Add(new AudioEndpoint("windows-default-output", "Padrão do Windows", false, true));
            SelectedInput = InputDevices.FirstOrDefault(d => d.Id == inputId) ?? InputDevices.FirstOrDefault();
            SelectedOutput = OutputDevices.FirstOrDefault(d => d.Id == outputId) ?? OutputDevices.FirstOrDefault();
            AudioDevicesStatus = BuildAudioDevicesStatus();
        }
        finally
        {
            _loadingAudioDevices = false;
        }
    }

    private string BuildAudioDevicesStatus()
    {
        return $"Headset: escolha nos dois campos · {InputDevices.Count} entrada(s) / {OutputDevices.Count} saída(s)";
    }

    /// <summary>
    /// Reloads the vault from disk before changing it, so edits made elsewhere are not lost. An
    /// account with the same server and username (trimmed, case-insensitive) keeps its id and
    /// contacts but gets new credentials and a rebuilt label. A new account gets a 32-character
    /// GUID id and the default contacts. Either way the profile moves to the end, becomes active
    /// and is saved.
    /// </summary>
    private async Task<SipAccountProfile> UpsertAccountAsync(SipCredentials credentials)
    {
        _vault = await _credentialStore.LoadVaultAsync();
        var existing = _vault.Accounts.FirstOrDefault(account =>
            string.Equals(account.Credentials.Server.Trim(), credentials.Server.Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(account.Credentials.Username.Trim(), credentials.Username.Trim(), StringComparison.OrdinalIgnoreCase));
        var profile = new SipAccountProfile(
            existing?.Id ?? Guid.NewGuid().ToString("N"),
            SecureCredentialStore.BuildLabel(credentials),
            credentials,
            existing?.Contacts ?? DefaultContactsFor(credentials));
        var accounts = _vault.Accounts.Where(a => a.Id != profile.Id).Append(profile).ToArray();
        _vault = new SipAccountVault(accounts, profile.Id);
        await _credentialStore.SaveVaultAsync(_vault);
        return profile;
    }

    /// <summary>
    /// Swaps the profile in place, keeping list order and the active id; it is saved only outside
    /// preview mode.
    /// </summary>
    private async Task ReplaceProfileAsync(SipAccountProfile updated)
    {
        var accounts = _vault.Accounts.Select(a => a.Id == updated.Id ? updated : a).ToArray();
        _vault = new SipAccountVault(accounts, _vault.ActiveAccountId);
        if (!_previewMode)
            await _credentialStore.SaveVaultAsync(_vault);
        RefreshQuickContacts(updated);
    }

    /// <summary>
    /// Returns null only when the vault has no accounts.
    /// </summary>
    private SipAccountProfile? ActiveProfile() =>
        _vault.Accounts.FirstOrDefault(a => a.Id == _vault.ActiveAccountId) ?? _vault.Accounts.FirstOrDefault();

    /// <summary>
    /// The `Contacts` collection always reflects a single profile; it is cleared and refilled,
    /// never merged.
    /// </summary>
    private void RefreshQuickContacts(SipAccountProfile profile)
    {
        Contacts.Clear();
        foreach (var contact in profile.Contacts)
            Contacts.Add(contact);
        HasQuickContacts = Contacts.Count > 0;
    }

    /// <summary>
    /// Rebuilds the account picker from the engine's statuses. The selection prefers the engine's
    /// active id, then the vault's, then the first entry. The vault's active id and the displayed
    /// identity are then aligned with the selection.
    /// </summary>
    private void RefreshAccountStatuses(IReadOnlyList<SipAccountStatus> accounts)
    {
        var selectedId = _softphone.ActiveAccountId;
        if (string.IsNullOrWhiteSpace(selectedId))
            selectedId = _vault.ActiveAccountId;

        _changingAccountSelection = true;
        try
        {
            SipAccounts.Clear();
            foreach (var account in accounts)
                SipAccounts.Add(account);

            SelectedSipAccount = SipAccounts.FirstOrDefault(a => a.Id == selectedId)
                                 ?? SipAccounts.FirstOrDefault();
        }
        finally
        {
            _changingAccountSelection = false;
        }

        var profile = _vault.Accounts.FirstOrDefault(p => p.Id == SelectedSipAccount?.Id);
        if (profile is not null)
        {
            _vault = _vault with { ActiveAccountId = profile.Id };
            ApplyIdentity(profile.Credentials);
            RefreshQuickContacts(profile);
        }

        // The summary counts only Online accounts, so one registered account out of two gives "1/2
        // conta(s) online".
        var onlineCount = SipAccounts.Count(a => a.Registration == DesktopRegistrationState.Online);
        AccountsSummary = SipAccounts.Count == 0
            ? "Nenhuma conta SIP"
            : $"{onlineCount}/{SipAccounts.Count} conta(s) online";
    }

    /// <summary>
    /// Default contacts are given only to servers whose name contains one fixed fragment; every
    /// other server starts with none.
    /// </summary>
    private static IReadOnlyList<ContactItem> DefaultContactsFor(SipCredentials credentials)
    {
        if (!credentials.Server.Contains("jbmtelecom", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<ContactItem>();

        return
        [
            new ContactItem("Recepção", "200", "Atendimento", "RE", "#28D7B1"),
            new ContactItem("Comercial", "204", "Vendas", "CO", "#52C8FF"),
            new ContactItem("Suporte", "206", "Técnico", "SU", "#A984FF"),
            new ContactItem("Inteligência Artificial", "300", "AIA", "IA", "#FFB84D")
        ];
    }

    /// <summary>
    /// Falls back to the username when no display name is set. The security label comes from the
    /// normalised transport.
    /// </summary>
    private void ApplyIdentity(SipCredentials credentials)
    {
        ActiveExtension = "Ramal " + credentials.Username;
        ActiveName = string.IsNullOrWhiteSpace(credentials.DisplayName) ? credentials.Username : credentials.DisplayName;
        SecurityText = NormalizeTransport(credentials) switch
        {
            "tls" => "TLS + SRTP",
            "tcp" => "SIP TCP",
            _ => "SIP UDP"
        };
    }

    private static string NormalizeTransportLabel(SipCredentials credentials)
    {
        return NormalizeTransport(credentials) switch
        {
            "tcp" => "TCP",
            "udp" => "UDP",
            _ => "TLS + SRTP"
        };
    }

    /// <summary>
    /// Uses the stored transport when it is tls, tcp or udp after trimming and lower-casing, so "
    /// TCP " becomes "tcp". Otherwise `UseTls` decides: "tls" if set, "udp" if not, so "wss"
    /// without TLS gives "udp".
    /// </summary>
    private static string NormalizeTransport(SipCredentials credentials)
    {
        return credentials.Transport?.Trim().ToLowerInvariant() is "tls" or "tcp" or "udp"
            ? credentials.Transport.Trim().ToLowerInvariant()
            : credentials.UseTls ? "tls" : "udp";
    }

    /// <summary>
    /// Sends the restored preferences once the engine is running, because the constructor set only
    /// backing fields.
    /// </summary>
    private void ApplyAudioPreferences()
    {
        _softphone.SetSpeakerVolume(SpeakerVolume);
        _softphone.SetMicrophoneVolume(MicrophoneVolume);
        _softphone.SetKeyTonesEnabled(KeyTonesEnabled);
        _softphone.SetRingbackEnabled(RingbackEnabled);
        _softphone.SetIncomingRingtoneEnabled(IncomingRingtoneEnabled);
        // The devices chosen in an earlier session; the engine ignores an id it no longer lists.
        if (_preferredInputDeviceId is not null) _softphone.SelectInput(_preferredInputDeviceId);
        if (_preferredOutputDeviceId is not null) _softphone.SelectOutput(_preferredOutputDeviceId);
    }

    /// <summary>
    /// Updates the ramal button's label and icon, and queue capture, whenever registration changes.
    /// </summary>
    partial void OnIsOnlineChanged(bool value)
    {
        RamalActionText = value ? "Desligar ramal" : "Ativar ramal";
        RamalActionIcon = value ? "⏻" : "＋";
        CanCaptureQueue = value && !IsInCall;
    }

    /// <summary>
    /// Each audio setting is sent to the engine and saved. An engine failure is ignored, so the
    /// chosen value is still kept for the next start.
    /// </summary>
    partial void OnSpeakerVolumeChanged(double value)
    {
        try { _softphone.SetSpeakerVolume(value); } catch { }
        SavePreferences();
    }

    partial void OnMicrophoneVolumeChanged(double value)
    {
        try { _softphone.SetMicrophoneVolume(value); } catch { }
        SavePreferences();
    }

    partial void OnKeyTonesEnabledChanged(bool value)
    {
        try { _softphone.SetKeyTonesEnabled(value); } catch { }
        SavePreferences();
    }

    partial void OnRingbackEnabledChanged(bool value)
    {
        try { _softphone.SetRingbackEnabled(value); } catch { }
        SavePreferences();
    }

    partial void OnIncomingRingtoneEnabledChanged(bool value)
    {
        try { _softphone.SetIncomingRingtoneEnabled(value); } catch { }
        SavePreferences();
    }

    /// <summary>
    /// In preview mode the autostart entry is never changed, although `SavePreferences` is called
    /// anyway and itself does nothing in preview.
    /// </summary>
    partial void OnStartWithSystemChanged(bool value)
    {
        try { if (!_previewMode) AutoStartService.SetEnabled(value); } catch { }
        SavePreferences();
    }
    /// <summary>
    /// Ignores changes made while the list is rebuilt, a cleared selection, and picking the account
    /// that is already active. Everything else starts a switch without awaiting it.
    /// </summary>
    partial void OnSelectedSipAccountChanged(SipAccountStatus? value)
    {
        if (_changingAccountSelection || value is null || value.Id == _vault.ActiveAccountId)
            return;
        _ = SelectSipAccountAsync(value);
    }

    /// <summary>
    /// Only user choices reach this point; the rebuild in `RefreshDevices` is screened out by
    /// `_loadingAudioDevices`. The id is remembered even if the engine rejects it.
    /// </summary>
    partial void OnSelectedInputChanged(AudioEndpoint? value)
    {
        if (_loadingAudioDevices || value is null)
            return;
        _preferredInputDeviceId = value.Id;
        try { if (!_previewMode) _softphone.SelectInput(value.Id); } catch { }
        SavePreferences();
    }

    partial void OnSelectedOutputChanged(AudioEndpoint? value)
    {
        if (_loadingAudioDevices || value is null)
            return;
        _preferredOutputDeviceId = value.Id;
        try { if (!_previewMode) _softphone.SelectOutput(value.Id); } catch { }
        SavePreferences();
    }

    /// <summary>
    /// Writes the full preference set on every change; preview mode never writes.
    /// </summary>
    private void SavePreferences()
    {
        if (_previewMode) return;
        DesktopPreferencesStore.Save(new DesktopPreferences(
            SpeakerVolume,
            MicrophoneVolume,
            KeyTonesEnabled,
            RingbackEnabled,
            IncomingRingtoneEnabled,
            _preferredInputDeviceId,
            _preferredOutputDeviceId,
            StartWithSystem,
            IsDoNotDisturb));
    }

    /// <summary>
    /// No call: the keypad is shown and calls are allowed. In a call: both are off, unless
    /// conference-dial mode turns both back on, or transfer mode shows the keypad while still
    /// forbidding a new call.
    /// </summary>
    private void UpdateDialAvailability()
    {
        IsDialEntryVisible = !IsInCall || IsConferenceDialMode || IsTransferMode;
        CanStartCall = !IsInCall || IsConferenceDialMode;
    }

    /// <summary>
    /// Builds one history entry for each stretch of active snapshots. The first active snapshot
    /// opens a record, incoming status is latched, the last non-blank name and number are kept, and
    /// the first Connected snapshot marks the call answered. The first inactive snapshot afterwards
    /// writes the entry.
    /// </summary>
    private void TrackRecentCall(SoftphoneSnapshot snapshot, bool callIsActive)
    {
        if (callIsActive)
        {
            if (!_callTrackingActive)
            {
                _callTrackingActive = true;
                _trackedCallIncoming = snapshot.IsIncoming;
                _trackedCallAnswered = false;
                _trackedCallBeganAt = DateTimeOffset.Now;
                _trackedCallConnectedAt = null;
                _trackedRemoteName = string.Empty;
                _trackedRemoteNumber = string.Empty;
            }

            if (snapshot.IsIncoming)
                _trackedCallIncoming = true;
            if (!string.IsNullOrWhiteSpace(snapshot.RemoteName))
                _trackedRemoteName = snapshot.RemoteName.Trim();
            if (!string.IsNullOrWhiteSpace(snapshot.RemoteNumber))
                _trackedRemoteNumber = snapshot.RemoteNumber.Trim();
            if (snapshot.Call == DesktopCallState.Connected && !_trackedCallAnswered)
            {
                _trackedCallAnswered = true;
                _trackedCallConnectedAt = DateTimeOffset.Now;
            }
            return;
        }

        if (!_callTrackingActive)
            return;

        var endedAt = DateTimeOffset.Now;
        // Duration runs from the first connect to the end, rounded to whole seconds: connected at
        // 10:00:00 and ended at 10:01:29.6 gives 90. Unanswered calls record 0.
        var durationSeconds = _trackedCallConnectedAt is null
            ? 0
            : Math.Max(0, (int)Math.Round((endedAt - _trackedCallConnectedAt.Value).TotalSeconds));
        var number = string.IsNullOrWhiteSpace(_trackedRemoteNumber) ? "Número desconhecido" : _trackedRemoteNumber;
        var name = ResolveRecentCallName(_trackedRemoteName, number);
        // Newest entries go first, and anything beyond 100 entries is dropped before saving.
        _recentCallEntries.Insert(0, new RecentCallEntry(
            Guid.NewGuid(), name, number, endedAt, durationSeconds, _trackedCallIncoming, _trackedCallAnswered));
        if (_recentCallEntries.Count > 100)
            _recentCallEntries.RemoveRange(100, _recentCallEntries.Count - 100);
        RecentCallStore.Save(_recentCallEntries);
        RefreshRecentCalls();

        _callTrackingActive = false;
        _trackedCallIncoming = false;
        _trackedCallAnswered = false;
        _trackedCallConnectedAt = null;
        _trackedRemoteName = string.Empty;
        _trackedRemoteNumber = string.Empty;
    }

    /// <summary>
    /// Uses the remote name unless it is blank or just repeats the number. Otherwise it looks for a
    /// quick contact of the currently shown account with that exact number, then falls back to the
    /// number itself.
    /// </summary>
    private string ResolveRecentCallName(string remoteName, string number)
    {
        if (!string.IsNullOrWhiteSpace(remoteName) && !string.Equals(remoteName, number, StringComparison.OrdinalIgnoreCase))
            return remoteName;
        return Contacts.FirstOrDefault(contact => string.Equals(contact.Number, number, StringComparison.OrdinalIgnoreCase))?.Name
            ?? number;
    }

    /// <summary>
    /// Sorts by end time, newest first. Answered calls show their duration, for example an incoming
    /// 75-second call reads "↙  01:15". Missed incoming calls and unanswered outgoing calls get
    /// separate labels in the alert colour.
    /// </summary>
    private void RefreshRecentCalls()
    {
        RecentCalls.Clear();
        foreach (var item in _recentCallEntries
                     .OrderByDescending(item => item.EndedAt)
                     .Take(100))
        {
            var directionArrow = item.IsIncoming ? "↙" : "↗";
            var statusText = item.WasAnswered
                ? FormatCallDuration(item.DurationSeconds)
                : item.IsIncoming ? "Perdida" : "Não atendida";
            var statusColor = item.WasAnswered ? (item.IsIncoming ? "#52C8FF" : "#28D7B1") : "#FF6584";
            RecentCalls.Add(new RecentCallItem(
                item.Id,
                item.Name,
                item.Number,
                FormatRecentCallTime(item.EndedAt),
                directionArrow + "  " + statusText,
                statusColor));
        }
        HasRecentCalls = RecentCalls.Count > 0;
    }

    [RelayCommand]
    private void DeleteRecentCall(RecentCallItem? item)
    {
        if (item is null)
            return;
        _recentCallEntries.RemoveAll(entry => entry.Id == item.Id);
        RecentCallStore.Save(_recentCallEntries);
        RefreshRecentCalls();
    }

    [RelayCommand]
    private void ClearRecentCalls()
    {
        _recentCallEntries.Clear();
        RecentCallStore.Save(_recentCallEntries);
        RefreshRecentCalls();
        ShowNotification("Histórico de chamadas apagado.");
    }

    /// <summary>
    /// Negative values are clamped to zero. 59 gives "00:59" and 3725 gives "01:02:05".
    /// </summary>
    private static string FormatCallDuration(int totalSeconds)
    {
        var duration = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return duration.TotalHours >= 1
            ? duration.ToString(@"hh\:mm\:ss")
            : duration.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Compares local calendar dates, so a call that ended just before midnight shows as
    /// yesterday's a few minutes later.
    /// </summary>
    private static string FormatRecentCallTime(DateTimeOffset timestamp)
    {
        var localTime = timestamp.ToLocalTime();
        var today = DateTimeOffset.Now.Date;
        if (localTime.Date == today)
            return $"Hoje, {localTime:HH:mm}";
        if (localTime.Date == today.AddDays(-1))
            return $"Ontem, {localTime:HH:mm}";
        return localTime.ToString("dd/MM/yyyy, HH:mm");
    }

    /// <summary>
    /// Each tick gets telemetry from the engine, or a sine wave in preview mode (a level between 38
    /// and 65). An engine failure gives silent, zero-loss values so the display keeps running.
    /// </summary>
    private void UpdateTelemetry()
    {
        _telemetryPhase += 0.34;
        AudioTelemetry telemetry;
        try
        {
            telemetry = _previewMode
                ? new AudioTelemetry(38 + (Math.Sin(_telemetryPhase) * 0.5 + 0.5) * 27, -28, 18, 0.1, 82, 76)
                : _softphone.GetAudioTelemetry();
        }
        catch { telemetry = new AudioTelemetry(0, -96, 0, 0, 0, 0); }

        var rawLevel = IsInCall || _previewMode ? telemetry.VoiceLevel : 0;
        // Exponential smoothing: starting from 0 with a steady raw level of 50, the next two ticks
        // give 19 and then about 30.8. Outside a call the raw level is 0, so the bars fall back
        // gradually rather than at once.
        _smoothedVoiceLevel = _smoothedVoiceLevel * 0.62 + rawLevel * 0.38;
        var level = Math.Clamp(_smoothedVoiceLevel, 0, 100);
        // Bar height is 7 plus level × weight × a factor between 0.72 and 1, clamped to 7–62. For
        // example, level 50, weight 0.93 and a sine of 1 give 53.5. The per-bar offsets make the
        // eight bars move out of step.
        double Bar(double weight, double offset) => Math.Clamp(7 + level * weight * (0.72 + 0.28 * Math.Sin(_telemetryPhase + offset)), 7, 62);
        Eq1 = Bar(0.46, 0.10);
        Eq2 = Bar(0.68, 0.80);
        Eq3 = Bar(0.88, 1.50);
        Eq4 = Bar(0.61, 2.10);
        Eq5 = Bar(0.93, 2.80);
        Eq6 = Bar(0.72, 3.40);
        Eq7 = Bar(0.54, 4.10);
        Eq8 = Bar(0.38, 4.80);
        VoiceLevelText = IsInCall
            ? $"VOZ  {level:0}%  ·  {telemetry.MicrophoneDb:0} dBm0"
            : "AGUARDANDO VOZ";
        LatencyText = IsInCall && telemetry.RoundTripMs > 0 ? $"LATÊNCIA {telemetry.RoundTripMs:0} ms" : "LATÊNCIA —";
        LossText = IsInCall ? $"PERDA {telemetry.PacketLossPercent:0.0}%" : "PERDA —";
        // The warning threshold is more than 3% packet loss or more than 250 ms round trip, and it
        // is checked even outside a call.
        QualityText = telemetry.PacketLossPercent > 3 || telemetry.RoundTripMs > 250
            ? "REDE EM ANÁLISE"
            : IsInCall ? "LINK ESTÁVEL" : "MOTOR PRONTO";
    }

    /// <summary>
    /// The call duration uses the same format as the history entries. The activation countdown is
    /// clamped at zero, so 4 minutes 5 seconds left reads "04:05".
    /// </summary>
    private void UpdateTimers()
    {
        if (_callStartedAt is not null)
        {
            var duration = DateTimeOffset.Now - _callStartedAt.Value;
            CallDuration = duration.TotalHours >= 1 ? duration.ToString(@"hh\:mm\:ss") : duration.ToString(@"mm\:ss");
        }
        if (_activation is not null && ActivationWaiting)
        {
            var left = _activation.ExpiresAt - DateTimeOffset.Now;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            ActivationCountdown = $"{(int)left.TotalMinutes:00}:{left.Seconds:00}";
        }
    }

    /// <summary>
    /// A notification stays until dismissed, and a new message replaces the current one.
    /// </summary>
    private void ShowNotification(string message)
    {
        Notification = message;
        NotificationVisible = true;
    }

    /// <summary>
    /// Clears the wizard's request state without contacting the server; callers cancel a pending
    /// request first when needed.
    /// </summary>
    private void ResetActivation()
    {
        _activation = null;
        ActivationCode = string.Empty;
        ActivationCountdown = string.Empty;
        ActivationWaiting = false;
        ActivationBusy = false;
    }

    /// <summary>
    /// Runs only once. It cancels any activation, stops both timers and detaches the handlers
    /// before disposing the engine, so the engine's later events no longer reach these handlers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _activationCancellation?.Cancel();
        _callTimer.Stop();
        _telemetryTimer.Stop();
        _softphone.StateChanged -= SoftphoneStateChanged;
        _softphone.AccountsChanged -= SoftphoneAccountsChanged;
        _softphone.Dispose();
    }
}
