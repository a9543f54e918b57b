// Stand-in for the Linphone SDK's C# wrapper (namespace Linphone), which no registry serves.
// This file: the core with its real SIP signalling over UDP and TCP (no TLS), its transactions and
// account registration. Every listener callback is raised from Iterate() on its caller's thread.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Linphone;

/// <summary>
/// A small SIP user agent. Background threads read the UDP socket and each TCP link and queue every
/// parsed message, and Iterate then handles that queue on the caller's thread while it also runs
/// retransmission, timeout, registration-refresh and call timers. Outgoing requests are client
/// transactions keyed by branch plus method, and responses find their transaction by the same key.
/// Each reply to a request is cached for 64·T1 so that a retransmitted request gets the same answer
/// again. An account's server is resolved first, then it sends REGISTER, retries once with digest
/// credentials on 401 or 407, and re-registers at nine tenths of the granted time.
/// </summary>
public sealed class CoreListener
{
    public Action<Core, Account, RegistrationState, string>? OnAccountRegistrationStateChanged { get; set; }
    public Action<Core, Call, CallState, string>? OnCallStateChanged { get; set; }
    public Action<Core>? OnAudioDevicesListUpdated { get; set; }
}

public sealed class Account
{
    internal Account(AccountParams parameters) => Params = parameters;
    public AccountParams? Params { get; }
    internal RegistrationState State { get; set; }
    internal IPEndPoint? Server;
    internal bool Added;
    internal long RefreshAt = long.MaxValue;
    internal readonly string CallId = SipMessage.NewId();
    internal readonly string Tag = SipMessage.NewId(4);
    internal int CSeq = 1;
    internal TransportType Transport => Params?.ServerAddress?.Transport ?? TransportType.Udp;
}

/// <summary>Where a request came from, so that its responses go back the same way.</summary>
internal sealed record Source(IPEndPoint From, TcpLink? Link)
{
    public TransportType Transport => Link is null ? TransportType.Udp : TransportType.Tcp;
}

internal sealed class TcpLink(Socket socket, IPEndPoint remote)
{
    public Socket Socket { get; } = socket;
    public IPEndPoint Remote { get; } = remote;

    public void Send(byte[] data)
    {
        lock (this) Socket.Send(data);
    }
}

public sealed class Core
{
    internal const int T1 = 500, T2 = 4000;
    private readonly ConcurrentQueue<Action> _pending = new();
    private readonly List<Account> _accounts = [];
    private readonly List<AuthInfo> _authInfos = [];
    private readonly Dictionary<string, ClientTransaction> _transactions = [];
    private readonly Dictionary<string, (SipMessage? Response, long Expires)> _served = [];
    private readonly Dictionary<string, Call> _dialogs = [];
    private readonly ConcurrentDictionary<IPEndPoint, TcpLink> _links = new();
    private readonly Dictionary<IPEndPoint, string> _localAddresses = [];
    private readonly AudioDevice[] _devices =
    [
        new("Microfone (substituto)", AudioDeviceType.Microphone, AudioDeviceCapabilities.CapabilityRecord),
        new("Alto-falante (substituto)", AudioDeviceType.Speaker, AudioDeviceCapabilities.CapabilityPlay),
    ];
    private VideoActivationPolicy _videoPolicy = new();
    private Socket? _udp;
    private string _userAgent = "Linphone";
    internal readonly List<Call> CallList = [];
    internal int Port { get; private set; }

    public CoreListener Listener { get; } = new();
    public Config Config { get; } = new();
    public bool EchoCancellationEnabled { get; set; }
    public bool NoiseSuppressionEnabled { get; set; }
    public bool AudioAdaptiveJittcompEnabled { get; set; }
    public int AudioJittcomp { get; set; }
    public bool VideoAdaptiveJittcompEnabled { get; set; }
    public int VideoJittcomp { get; set; }
    public float PreferredFramerate { get; set; }
    public bool CallToneIndicationsEnabled { get; set; }
    public bool UseRfc2833ForDtmf { get; set; }
    public bool VideoDisplayEnabled { get; set; }
    public bool VideoCaptureEnabled { get; set; }
    public bool VideoSourceReuseEnabled { get; set; }
    public bool VideoPreviewEnabled { get; set; }
    public bool SelfViewEnabled { get; set; }
    public nint NativeVideoWindowId { get; set; }
    public nint NativePreviewWindowId { get; set; }
    public bool MediaEncryptionMandatory { get; set; }
    public MediaEncryption MediaEncryption { get; set; }
    public float PlaybackGainDb { get; set; }
    public float MicGainDb { get; set; }
    public bool MicEnabled { get; set; } = true;
    public string Ringback { get; set; } = string.Empty;
    public string Ring { get; set; } = string.Empty;
    public Account? DefaultAccount { get; set; }
    public AudioDevice? InputAudioDevice { get; set; }
    public AudioDevice? OutputAudioDevice { get; set; }
    /// <summary>
    /// Always the same two fixed devices in this stub, while Linphone lists the sound devices the
    /// system actually has.
    /// </summary>
    public IEnumerable<AudioDevice> ExtendedAudioDevices => _devices;
    public IEnumerable<PayloadType> AudioPayloadTypes { get; } = [new("PCMU", 0, 8000), new("PCMA", 8, 8000), new("opus", 96, 48000)];
    public IEnumerable<PayloadType> VideoPayloadTypes { get; } = [new("H264", 102, 90000, "profile-level-id=42801F"), new("VP8", 103, 90000)];
    /// <summary>One source, a static picture; no camera is opened.</summary>
    public IEnumerable<string> VideoDevicesList => ["StaticImage: Static picture"];
    public string VideoDevice { get; set; } = "StaticImage: Static picture";
    /// <summary>
    /// Always "none" here, while Linphone returns the name of the display filter that is configured
    /// or in use.
    /// </summary>
    public string VideoDisplayFilter => "none";
    public string DefaultVideoDisplayFilter => "none";
    public IEnumerable<Call> Calls => CallList.ToArray();
    public int CallsNb => CallList.Count;

    /// <summary>The last call that is not held here; none while every call is held.</summary>
    public Call? CurrentCall => CallList.LastOrDefault(c => c.State is not (CallState.Paused or CallState.Pausing));

    public VideoActivationPolicy VideoActivationPolicy
    {
        get => _videoPolicy.Copy();
        set => _videoPolicy = value.Copy();
    }

    public void SetUserAgent(string name, string version) => _userAgent = name + "/" + version;
    /// <summary>
    /// Does nothing in this stub, while Linphone switches to or from a separate preview window.
    /// </summary>
    public void UsePreviewWindow(bool enabled) { }
    /// <summary>
    /// Always zero here, while Linphone creates a native window and returns its handle.
    /// </summary>
    public nint CreateNativePreviewWindowId() => nint.Zero;
    /// <summary>
    /// Only None counts as supported in this stub, while Linphone also reports SRTP, ZRTP or
    /// DTLS-SRTP when it was built with them.
    /// </summary>
    public bool MediaEncryptionSupported(MediaEncryption encryption) => encryption == MediaEncryption.None;
    /// <summary>
    /// Only raises the listener in this stub, while Linphone first scans the sound devices again.
    /// </summary>
    public void ReloadSoundDevices() => Post(() => Listener.OnAudioDevicesListUpdated?.Invoke(this));
    /// <summary>
    /// Plays nothing in this stub, while Linphone plays the DTMF tone locally.
    /// </summary>
    public void PlayDtmf(sbyte dtmf, int durationMs) { }
    public void StopDtmf() { }
    public void AddAuthInfo(AuthInfo info) => _authInfos.Add(info);
    public void ClearAllAuthInfo() => _authInfos.Clear();
    public AccountParams CreateAccountParams() => new();
    public Account CreateAccount(AccountParams parameters) => new(parameters);

    public CallParams? CreateCallParams(Call? call) => call?.CurrentParams?.Copy() ?? new CallParams
    {
        Account = DefaultAccount,
        MediaEncryption = MediaEncryption,
        VideoEnabled = _videoPolicy.AutomaticallyInitiate,
    };

    /// <summary>Opens the SIP socket: UDP on an ephemeral port, and TCP on the same port.</summary>
    public void Start()
    {
        if (_udp is not null) return;
        for (var attempt = 0; ; attempt++)
        {
            var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Any, 0));
            var port = ((IPEndPoint)udp.LocalEndPoint!).Port;
            try
            {
                var tcp = new TcpListener(IPAddress.Any, port);
                tcp.Start();
                (_udp, Port) = (udp, port);
                new Thread(() => AcceptTcp(tcp)) { IsBackground = true, Name = "SIP TCP" }.Start();
                break;
            }
            catch (SocketException) when (attempt < 20)
            {
                udp.Dispose();
            }
        }
        new Thread(ReceiveUdp) { IsBackground = true, Name = "SIP UDP" }.Start();
    }

    /// <summary>Handles what the sockets received, runs the timers and raises the listeners.</summary>
    public void Iterate()
    {
        var now = Environment.TickCount64;
        foreach (var (key, transaction) in _transactions.ToArray())
        {
            var invite = transaction.Request.Method == "INVITE";
            if (invite && transaction.Answered) continue;
            if (now >= transaction.Deadline)
            {
                _transactions.Remove(key);
                transaction.OnResponse(transaction.Request.Response(408, "Request Timeout"));
            }
            else if (transaction.Transport == TransportType.Udp && now >= transaction.Next)
            {
                TrySend(transaction.Request, transaction.Destination, transaction.Transport);
                transaction.Interval = invite ? transaction.Interval * 2 : Math.Min(transaction.Interval * 2, T2);
                transaction.Next = now + transaction.Interval;
            }
        }
        foreach (var account in _accounts.Where(a => a.Added && now >= a.RefreshAt).ToArray())
        {
            account.RefreshAt = long.MaxValue;
            Register(account, 3600);
        }
        foreach (var call in _dialogs.Values.ToArray()) call.Tick(now);
        foreach (var (key, _) in _served.Where(s => now >= s.Value.Expires).ToArray()) _served.Remove(key);
        foreach (var (key, _) in _dialogs.Where(d => d.Value.ForgetAt <= now).ToArray()) _dialogs.Remove(key);
        for (var i = 0; i < 10000 && _pending.TryDequeue(out var action); i++) action();
    }

    public void AddAccount(Account account)
    {
        if (account.Added) return;
        account.Added = true;
        _accounts.Add(account);
        var server = account.Params?.ServerAddress;
        if (account.Params?.RegisterEnabled != true || server is null) return;
        SetRegistration(account, RegistrationState.Progress, "Registration in progress");
        if (account.Transport == TransportType.Tls)
        {
            // Registration over TLS always fails in this stub, while Linphone supports TLS
            // transport.
            SetRegistration(account, RegistrationState.Failed, "o motor substituto não tem TLS");
            return;
        }
        var host = server.Domain.Trim('[', ']');
        var lookup = IPAddress.TryParse(host, out var literal) ? Task.FromResult(new[] { literal }) : Dns.GetHostAddressesAsync(host);
        lookup.ContinueWith(task => Post(() =>
        {
            if (!account.Added) return;
            var address = task.IsCompletedSuccessfully
                ? task.Result.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault()
                : null;
            if (address is null)
            {
                SetRegistration(account, RegistrationState.Failed, "servidor não encontrado: " + host);
                return;
            }
            account.Server = new IPEndPoint(address, server.Port > 0 ? server.Port : 5060);
            Register(account, 3600);
        }));
    }

    /// <summary>Unregisters (Expires: 0) an account that was registered.</summary>
    public void RemoveAccount(Account account)
    {
        if (!_accounts.Remove(account)) return;
        account.Added = false;
        account.RefreshAt = long.MaxValue;
        if (account.State == RegistrationState.Ok && account.Server is not null) Register(account, 0);
        if (DefaultAccount == account) DefaultAccount = null;
        // Cleared is reported at once, without waiting for the unregister response, while Linphone
        // reports it only after unregistration ends.
        SetRegistration(account, RegistrationState.Cleared, "Unregistration done");
    }

    public Call? InviteAddress(Address address) => InviteAddressWithParams(address, CreateCallParams(null)!);

    /// <summary>Null when the account has no server yet or no audio codec is enabled.</summary>
    public Call? InviteAddressWithParams(Address address, CallParams parameters)
    {
        var account = parameters.Account ?? DefaultAccount;
        if (account?.Server is null || account.Params?.IdentityAddress is null || !AudioPayloadTypes.Any(p => p.Enabled())) return null;
        return Call.Outgoing(this, account, address, parameters.Copy());
    }

    /// <summary>Resumes the held calls and keeps all of them as one conference.</summary>
    public void AddAllToConference()
    {
        foreach (var call in CallList.ToArray())
        {
            call.InConference = true;
            if (call.State is CallState.Paused or CallState.Pausing) call.Resume();
        }
    }

    internal void Post(Action action) => _pending.Enqueue(action);

    internal void Track(Call call)
    {
        CallList.Add(call);
        _dialogs[call.CallId] = call;
    }

    internal void Untrack(Call call) => CallList.Remove(call);

    internal void SetRegistration(Account account, RegistrationState state, string message)
    {
        account.State = state;
        Post(() => Listener.OnAccountRegistrationStateChanged?.Invoke(this, account, state, message));
    }

    /// <summary>The local address that reaches the peer, found once by routing a UDP socket to it.</summary>
    internal string LocalAddressFor(IPEndPoint peer)
    {
        if (_localAddresses.TryGetValue(peer, out var known)) return known;
        using var probe = new Socket(peer.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(peer);
        return _localAddresses[peer] = ((IPEndPoint)probe.LocalEndPoint!).Address.ToString();
    }

    internal string ContactFor(Account? account, IPEndPoint peer, TransportType transport) =>
        $"<sip:{account?.Params?.IdentityAddress?.Username}@{LocalAddressFor(peer)}:{Port}{(transport == TransportType.Tcp ? ";transport=tcp" : string.Empty)}>";

    /// <summary>Adds the Via with a new branch and the headers every request carries.</summary>
    internal SipMessage Stamp(SipMessage request, IPEndPoint peer, TransportType transport)
    {
        request.Headers.Insert(0, ("Via", $"SIP/2.0/{(transport == TransportType.Tcp ? "TCP" : "UDP")} {LocalAddressFor(peer)}:{Port};branch=z9hG4bK{SipMessage.NewId()};rport"));
        request.Add("Max-Forwards", "70").Add("User-Agent", _userAgent);
        return request;
    }

    /// <summary>The Authorization or Proxy-Authorization header answering a 401 or 407, from the matching AuthInfo.</summary>
    internal (string Name, string Value)? Authorize(SipMessage response, SipMessage request, string? username)
    {
        var challenge = response.Get(response.Status == 401 ? "WWW-Authenticate" : "Proxy-Authenticate");
        if (challenge is null || username is null) return null;
        var realm = SipMessage.Realm(challenge);
        var info = _authInfos.FirstOrDefault(a => a.Username == username && (a.Realm is null || a.Realm == realm));
        if (info is null) return null;
        return (response.Status == 401 ? "Authorization" : "Proxy-Authorization",
            SipMessage.DigestAnswer(challenge, request.Method, request.Uri, info.Username, info.Password));
    }

    /// <summary>Sends a request in a client transaction: retransmitted over UDP, 408 when unanswered.</summary>
    internal void SendRequest(SipMessage request, IPEndPoint destination, TransportType transport, Action<SipMessage> onResponse)
    {
        var now = Environment.TickCount64;
        var key = request.Branch + request.Method;
        _transactions[key] = new ClientTransaction(request, destination, transport, onResponse) { Next = now + T1, Deadline = now + 64 * T1 };
        if (TrySend(request, destination, transport) is { } error && _transactions.Remove(key))
            Post(() => onResponse(request.Response(503, error)));
    }

    internal void Respond(SipMessage request, SipMessage response, Source source)
    {
        if (request.Method != "ACK")
            _served[request.Branch + request.Method] = (response, Environment.TickCount64 + 64 * T1);
        TrySend(response, source.From, source.Transport, source.Link);
    }

    /// <summary>Sends one message; null when it went out, else why not.</summary>
    internal string? TrySend(SipMessage message, IPEndPoint destination, TransportType transport, TcpLink? link = null)
    {
        var text = message.ToString();
        LoggingService.Instance.Write("belle-sip", LogLevel.Message, $"Message sent to [{transport}://{destination}]:\r\n{text}");
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            if (transport == TransportType.Udp && link is null) _udp!.SendTo(bytes, destination);
            else (link ?? LinkTo(destination)).Send(bytes);
            return null;
        }
        catch (Exception exception) when (exception is SocketException or IOException or ObjectDisposedException or TimeoutException)
        {
            _links.TryRemove(destination, out _);
            return exception.Message;
        }
    }

    private TcpLink LinkTo(IPEndPoint destination)
    {
        if (_links.TryGetValue(destination, out var link)) return link;
        var socket = new Socket(destination.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        if (!socket.ConnectAsync(destination).Wait(TimeSpan.FromSeconds(5)))
        {
            socket.Dispose();
            throw new TimeoutException("Connection timed out");
        }
        return Open(socket, destination);
    }

    private TcpLink Open(Socket socket, IPEndPoint remote)
    {
        var link = new TcpLink(socket, remote);
        _links[remote] = link;
        new Thread(() => ReadTcp(link)) { IsBackground = true, Name = "SIP TCP link" }.Start();
        return link;
    }

    private void AcceptTcp(TcpListener listener)
    {
        while (true)
        {
            try
            {
                var socket = listener.AcceptSocket();
                Open(socket, (IPEndPoint)socket.RemoteEndPoint!);
            }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    private void ReceiveUdp()
    {
        var buffer = new byte[65535];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int count;
            try { count = _udp!.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            if (SipMessage.Parse(Encoding.UTF8.GetString(buffer, 0, count)) is { } message)
            {
                var source = new Source((IPEndPoint)from, null);
                Post(() => Receive(message, source));
            }
        }
    }

    /// <summary>Frames the stream into messages by their Content-Length; CRLF keep-alives are skipped.</summary>
    private void ReadTcp(TcpLink link)
    {
        var buffer = new List<byte>();
        var chunk = new byte[16384];
        try
        {
            while (true)
            {
                var count = link.Socket.Receive(chunk);
                if (count == 0) break;
                buffer.AddRange(chunk.Take(count));
                while (true)
                {
                    var skip = 0;
                    while (skip < buffer.Count && buffer[skip] is (byte)'\r' or (byte)'\n') skip++;
                    buffer.RemoveRange(0, skip);
                    var bytes = buffer.ToArray();
                    var head = bytes.AsSpan().IndexOf("\r\n\r\n"u8);
                    if (head < 0) break;
                    var length = SipMessage.Parse(Encoding.UTF8.GetString(bytes, 0, head))?.Get("Content-Length") is { } value && int.TryParse(value, out var n) ? n : 0;
                    if (bytes.Length < head + 4 + length) break;
                    var text = Encoding.UTF8.GetString(bytes, 0, head + 4 + length);
                    buffer.RemoveRange(0, head + 4 + length);
                    if (SipMessage.Parse(text) is { } message)
                    {
                        var source = new Source(link.Remote, link);
                        Post(() => Receive(message, source));
                    }
                }
            }
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException) { }
        _links.TryRemove(new KeyValuePair<IPEndPoint, TcpLink>(link.Remote, link));
    }

    private void Receive(SipMessage message, Source source)
    {
        LoggingService.Instance.Write("belle-sip", LogLevel.Message, $"Message received from [{source.From}]:\r\n{message}");
        if (!message.IsRequest)
        {
            var key = message.Branch + message.CSeqMethod;
            if (_transactions.TryGetValue(key, out var transaction))
            {
                transaction.Answered = true;
                if (message.Status >= 200) _transactions.Remove(key);
                transaction.OnResponse(message);
            }
            else if (message.Status is >= 200 and < 300 && message.CSeqMethod == "INVITE" && _dialogs.TryGetValue(message.CallId, out var call))
            {
                call.OnRetransmittedOk(message);
            }
            return;
        }
        if (message.Method != "ACK" && _served.TryGetValue(message.Branch + message.Method, out var served))
        {
            if (served.Response is not null) TrySend(served.Response, source.From, source.Transport, source.Link);
            return;
        }
        _dialogs.TryGetValue(message.CallId, out var dialog);
        switch (message.Method)
        {
            case "INVITE" when message.ToTag is null && dialog is null:
                Call.Incoming(this, AccountFor(message), message, source);
                break;
            case "ACK":
                dialog?.OnAck(message);
                break;
            case "OPTIONS" when dialog is null:
                Respond(message, message.Response(200, "OK", SipMessage.NewId(4)), source);
                break;
            default:
                if (dialog is not null) dialog.OnRequest(message, source);
                else Respond(message, message.Response(481, "Call/Transaction Does Not Exist", SipMessage.NewId(4)), source);
                break;
        }
    }

    /// <summary>The account an incoming request is for: the user of its request URI, else of its To.</summary>
    private Account? AccountFor(SipMessage request)
    {
        var users = new[] { Address.Parse(request.Uri)?.Username, Address.Parse(request.Get("To") ?? string.Empty)?.Username };
        return users.Select(user => _accounts.FirstOrDefault(a => a.Params?.IdentityAddress?.Username == user && user is not null))
            .FirstOrDefault(a => a is not null) ?? DefaultAccount ?? _accounts.FirstOrDefault();
    }

    internal void Register(Account account, int expires, (string Name, string Value)? authorization = null)
    {
        var identity = account.Params!.IdentityAddress!;
        var server = account.Params.ServerAddress!;
        var contact = ContactFor(account, account.Server!, account.Transport);
        var request = Stamp(SipMessage.Request("REGISTER", $"sip:{server.Domain}{(server.Port > 0 ? ":" + server.Port : string.Empty)}"), account.Server!, account.Transport)
            .Add("From", $"<{identity.BareUri}>;tag={account.Tag}")
            .Add("To", $"<{identity.BareUri}>")
            .Add("Call-ID", account.CallId)
            .Add("CSeq", $"{account.CSeq++} REGISTER")
            .Add("Contact", contact)
            .Add("Expires", expires.ToString());
        if (authorization is { } header) request.Add(header.Name, header.Value);
        SendRequest(request, account.Server!, account.Transport, response =>
        {
            if (response.Status < 200 || (!account.Added && expires > 0)) return;
            if (response.Status is 401 or 407 && authorization is null && Authorize(response, request, identity.Username) is { } answer)
            {
                Register(account, expires, answer);
                return;
            }
            if (expires == 0) return;
            if (response.Status is >= 200 and < 300)
            {
                var granted = response.GetAll("Contact").SelectMany(SipMessage.SplitList)
                    .Where(c => Address.Parse(c)?.Port == Port)
                    .Select(c => int.TryParse(SipMessage.Param(c, "expires"), out var value) ? value : 0)
                    .FirstOrDefault(value => value > 0);
                if (granted <= 0 && !int.TryParse(response.Get("Expires"), out granted)) granted = expires;
                account.RefreshAt = Environment.TickCount64 + Math.Max(1, granted) * 900L;
                SetRegistration(account, RegistrationState.Ok, "Registration successful");
            }
            else
            {
                SetRegistration(account, RegistrationState.Failed, response.ReasonPhrase);
            }
        });
    }

    private sealed class ClientTransaction(SipMessage request, IPEndPoint destination, TransportType transport, Action<SipMessage> onResponse)
    {
        public SipMessage Request { get; } = request;
        public IPEndPoint Destination { get; } = destination;
        public TransportType Transport { get; } = transport;
        public Action<SipMessage> OnResponse { get; } = onResponse;
        public long Next;
        public long Deadline;
        public int Interval = T1;
        public bool Answered;
    }
}
