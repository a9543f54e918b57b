// Stand-in for the Linphone SDK's C# wrapper (namespace Linphone), which no registry serves.
// This file: a call and its dialog, with real SIP signalling; no media flows.
using System.Net;
using System.Text.RegularExpressions;

namespace Linphone;

/// <summary>
/// Neither callback is ever invoked by the Call code shown here, whereas Linphone raises them when
/// a video frame has been decoded and when video display fails.
/// </summary>
public sealed class CallListener
{
    public Action<Call>? OnNextVideoFrameDecoded { get; set; }
    public Action<Call, int>? OnVideoDisplayErrorOccurred { get; set; }
}

public sealed partial class Call
{
    private readonly Core _core;
    private readonly Account? _account;
    private readonly bool _incoming;
    private readonly IPEndPoint _peer;
    private readonly TransportType _transport;
    private readonly string _localTag = SipMessage.NewId(4);
    private readonly string _localUri;
    private readonly string _remoteUri;
    private readonly Queue<Action> _afterReinvite = new();
    private SipMessage _invite;
    private Source? _inviteSource;
    private string? _remoteTag;
    private string _remoteTarget;
    private List<string> _routes = [];
    private int _cseq = Random.Shared.Next(1, 1000);
    private SipMessage? _ack;
    private SipMessage? _ok;
    private Source? _okSource;
    private long _okNext, _okDeadline;
    private int _okInterval;
    private bool _established, _cancelled, _cancelPending, _provisional, _reinviting;
    private MediaDirection _direction = MediaDirection.SendRecv;
    private SdpMedia _remoteMedia = new(true, false, MediaDirection.SendRecv);
    private FileStream? _recording;

    private Call(Core core, Account? account, bool incoming, SipMessage invite, IPEndPoint peer, TransportType transport, string localUri, string remoteUri, string remoteTarget)
    {
        (_core, _account, _incoming, _invite, _peer, _transport) = (core, account, incoming, invite, peer, transport);
        (_localUri, _remoteUri, _remoteTarget) = (localUri, remoteUri, remoteTarget);
        CallId = incoming ? invite.CallId : SipMessage.NewId() + "@" + core.LocalAddressFor(peer);
    }

    internal string CallId { get; }
    internal bool InConference { get; set; }
    internal long ForgetAt { get; private set; } = long.MaxValue;
    public CallState State { get; private set; } = CallState.Idle;
    public Reason Reason { get; private set; }
    public CallListener Listener { get; } = new();
    public CallParams? Params { get; private set; }
    public CallParams? CurrentParams { get; private set; }
    public CallParams? RemoteParams { get; private set; }
    public Address? RemoteAddress { get; private set; }
    public Address? ToAddress { get; private set; }
    /// <summary>
    /// The handle is only stored; no video is ever drawn into it, whereas Linphone renders the
    /// call's remote video into the given native window.
    /// </summary>
    public nint NativeVideoWindowId { get; set; }
    /// <summary>No microphone is open: silence.</summary>
    public float RecordVolume => -96f;
    public CallStats? AudioStats { get; } = new();
    public CallStats? VideoStats { get; } = new();

    internal static Call Outgoing(Core core, Account account, Address to, CallParams parameters)
    {
        var identity = account.Params!.IdentityAddress!;
        var call = new Call(core, account, false, new SipMessage(), account.Server!, account.Transport,
            identity.AsString(), $"<{to.Uri}>", to.Uri)
        {
            Params = parameters,
            CurrentParams = parameters.Copy(),
            RemoteParams = new CallParams(),
            RemoteAddress = to.Clone(),
            ToAddress = to.Clone(),
        };
        core.Track(call);
        call.SetState(CallState.OutgoingInit, "Starting outgoing call");
        call.SendSdp("INVITE", call.Offer(parameters.VideoEnabled), call.OnInviteResponse);
        call.SetState(CallState.OutgoingProgress, "Outgoing call in progress");
        return call;
    }

    internal static void Incoming(Core core, Account? account, SipMessage invite, Source source)
    {
        var offer = invite.Body.Length > 0 ? SdpMedia.Parse(invite.Body) : new SdpMedia(true, false, MediaDirection.SendRecv);
        var from = invite.Get("From") ?? string.Empty;
        var to = invite.Get("To") ?? string.Empty;
        var contact = Address.Parse(invite.Get("Contact") ?? from);
        var call = new Call(core, account, true, invite, account?.Server ?? source.From,
            account?.Server is null ? source.Transport : account.Transport,
            WithoutTag(to), WithoutTag(from), contact?.Uri ?? Address.Parse(from)?.Uri ?? string.Empty)
        {
            _inviteSource = source,
            _remoteTag = invite.FromTag,
            _routes = invite.GetAll("Record-Route").SelectMany(SipMessage.SplitList).ToList(),
            _remoteMedia = offer,
            Params = new CallParams { Account = account },
            CurrentParams = new CallParams { Account = account },
            RemoteParams = new CallParams { VideoEnabled = offer.Video },
            RemoteAddress = Address.Parse(from),
            ToAddress = Address.Parse(to),
        };
        core.Track(call);
        call.RespondToInvite(180, "Ringing");
        call.SetState(CallState.IncomingReceived, "Incoming call");
    }

    /// <summary>Answers with an SDP answer that carries video only when it is accepted and was offered.</summary>
    public void AcceptWithParams(CallParams parameters)
    {
        if (!_incoming || _established || IsOver) return;
        Params = parameters.Copy();
        CurrentParams = parameters.Copy();
        CurrentParams.VideoEnabled = parameters.VideoEnabled && _remoteMedia.Video;
        CurrentParams.UsedVideoPayloadType = CurrentParams.VideoEnabled ? _core.VideoPayloadTypes.FirstOrDefault(p => p.Enabled()) : null;
        _established = true;
        RespondToInvite(200, "OK", Answer());
        SetState(CallState.Connected, "Connected");
        SetState(CallState.StreamsRunning, "Streams running");
    }

    /// <summary>Refuses a call that rings here: 486 for Busy, 603 otherwise.</summary>
    public void Decline(Reason reason)
    {
        if (!_incoming || _established || IsOver) return;
        Reason = reason;
        RespondToInvite(reason == Reason.Busy ? 486 : 603, reason == Reason.Busy ? "Busy Here" : "Decline");
        Finish(CallState.End, "Call declined");
    }

    /// <summary>CANCEL before the answer, BYE after; a conference ends with all its calls.</summary>
    public void Terminate()
    {
        if (InConference)
            foreach (var other in _core.CallList.Where(c => c.InConference && c != this).ToArray())
                other.End();
        End();
    }

    /// <summary>
    /// Pausing here only changes the SIP offer to sendonly; no audio or video is actually stopped,
    /// since no media flows in this stub.
    /// </summary>
    public void Pause() => Reinvite(MediaDirection.SendOnly, CallState.Pausing, CallState.Paused, "Call paused");

    public void Resume() => Reinvite(MediaDirection.SendRecv, CallState.Resuming, CallState.StreamsRunning, "Streams running");

    public void Update(CallParams parameters)
    {
        Params = parameters.Copy();
        CurrentParams = parameters.Copy();
        CurrentParams.VideoEnabled = parameters.VideoEnabled && _remoteMedia.Video;
        var held = _direction == MediaDirection.SendOnly;
        Reinvite(_direction, CallState.Updating, held ? CallState.Paused : CallState.StreamsRunning, "Call updated");
    }

    /// <summary>A blind transfer: REFER to the destination.</summary>
    public void TransferTo(Address address)
    {
        if (!_established || IsOver) return;
        var referredBy = $"<{Address.Parse(_localUri)?.BareUri}>";
        Send("REFER", request => request.Add("Refer-To", $"<{address.Uri}>").Add("Referred-By", referredBy), null);
    }

    /// <summary>No RTP flows here, so the digit goes as SIP INFO.</summary>
    public void SendDtmf(sbyte dtmf)
    {
        if (!_established || IsOver) return;
        Send("INFO", request =>
        {
            request.Add("Content-Type", "application/dtmf-relay");
            request.Body = $"Signal={(char)dtmf}\r\nDuration=250\r\n";
        }, null);
    }

    public void SendVfuRequest()
    {
        if (!_established || IsOver) return;
        Send("INFO", request =>
        {
            request.Add("Content-Type", "application/media_control+xml");
            request.Body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><media_control><vc_primitive><to_encoder><picture_fast_update/></to_encoder></vc_primitive></media_control>";
        }, null);
    }

    /// <summary>No video is decoded here, so nothing is notified.</summary>
    public void RequestNotifyNextVideoFrameDecoded() { }

    /// <summary>Creates the record file the call's parameters name; nothing is recorded into it.</summary>
    public void StartRecording()
    {
        var path = CurrentParams?.RecordFile ?? Params?.RecordFile;
        if (_recording is null && !string.IsNullOrEmpty(path)) _recording = new FileStream(path, FileMode.Create, FileAccess.Write);
    }

    public void StopRecording()
    {
        _recording?.Dispose();
        _recording = null;
    }

    private bool IsOver => State is CallState.End or CallState.Error or CallState.Released;

    private void End()
    {
        if (IsOver) return;
        if (_incoming && !_established)
        {
            Reason = Reason.Declined;
            RespondToInvite(603, "Decline");
        }
        else if (!_established)
        {
            _cancelled = true;
            if (_provisional) SendCancel();
            else _cancelPending = true;
        }
        else
        {
            Send("BYE", null, null);
        }
        Finish(CallState.End, "Call terminated");
    }

    private void Finish(CallState state, string message)
    {
        StopRecording();
        SetState(state, message);
        _core.Untrack(this);
        ForgetAt = Environment.TickCount64 + 64 * Core.T1;
        SetState(CallState.Released, "Call released");
    }

    private void SetState(CallState state, string message)
    {
        State = state;
        _core.Post(() => _core.Listener.OnCallStateChanged?.Invoke(_core, this, state, message));
    }

    private string Offer(bool video) => SdpMedia.Build(_core, _core.LocalAddressFor(_peer), _core.Port, video, _direction);

    /// <summary>Answers the remote direction: its sendonly gets recvonly, and a call held here stays sendonly.</summary>
    private string Answer()
    {
        var remote = _remoteMedia.Direction;
        var held = _direction is MediaDirection.SendOnly or MediaDirection.Inactive;
        var direction = remote switch
        {
            MediaDirection.SendOnly or MediaDirection.Inactive => held ? MediaDirection.Inactive : MediaDirection.RecvOnly,
            MediaDirection.RecvOnly => MediaDirection.SendOnly,
            _ => held ? MediaDirection.SendOnly : MediaDirection.SendRecv,
        };
        return SdpMedia.Build(_core, _core.LocalAddressFor(_peer), _core.Port, CurrentParams?.VideoEnabled == true, direction);
    }

    /// <summary>A request in this dialog (or the initial INVITE), routed through the account's server.</summary>
    private SipMessage NewRequest(string method, int? cseq = null)
    {
        var request = _core.Stamp(SipMessage.Request(method, _remoteTarget), _peer, _transport);
        foreach (var route in _routes) request.Add("Route", route);
        request.Add("From", $"{_localUri};tag={_localTag}")
            .Add("To", _remoteTag is null ? _remoteUri : $"{_remoteUri};tag={_remoteTag}")
            .Add("Call-ID", CallId)
            .Add("CSeq", $"{cseq ?? ++_cseq} {method}");
        if (method is "INVITE" or "REFER") request.Add("Contact", _core.ContactFor(_account, _peer, _transport));
        return request;
    }

    /// <summary>
    /// Sends a request of this call; a 401 or 407 is answered once from the AuthInfo, a 2xx to an
    /// INVITE is acknowledged, and the final response goes to onFinal.
    /// </summary>
    private void SendSdp(string method, string body, Action<SipMessage>? onFinal) => Send(method, request =>
    {
        request.Add("Content-Type", "application/sdp");
        request.Body = body;
    }, onFinal);

    private void Send(string method, Action<SipMessage>? fill, Action<SipMessage>? onFinal, (string Name, string Value)? authorization = null)
    {
        var request = NewRequest(method);
        fill?.Invoke(request);
        if (authorization is { } header) request.Add(header.Name, header.Value);
        if (method == "INVITE" && !_established) _invite = request;
        _core.SendRequest(request, _peer, _transport, response =>
        {
            if (method == "INVITE" && response.Status >= 300) _core.TrySend(FailureAck(request, response), _peer, _transport);
            if (response.Status >= 200 && method == "INVITE" && !_established && _cancelled && response.Status < 300)
            {
                _remoteTag = response.ToTag;
                SendOk2xxAck(response, request.CSeq);
                Send("BYE", null, null);
                return;
            }
            if (response.Status is 401 or 407 && authorization is null && !_cancelled &&
                _core.Authorize(response, request, _account?.Params?.IdentityAddress?.Username) is { } answer)
            {
                Send(method, fill, onFinal, answer);
                return;
            }
            if (response.Status is >= 200 and < 300 && method == "INVITE") SendOk2xxAck(response, request.CSeq);
            onFinal?.Invoke(response);
        });
    }

    private void SendOk2xxAck(SipMessage response, int cseq)
    {
        if (!_established)
        {
            _remoteTag = response.ToTag;
            _remoteTarget = Address.Parse(response.Get("Contact") ?? string.Empty)?.Uri ?? _remoteTarget;
            _routes = response.GetAll("Record-Route").SelectMany(SipMessage.SplitList).Reverse().ToList();
        }
        _ack = NewRequest("ACK", cseq);
        _core.TrySend(_ack, _peer, _transport);
    }

    /// <summary>The ACK of a non-2xx final response: hop by hop, in the INVITE's own transaction.</summary>
    private static SipMessage FailureAck(SipMessage invite, SipMessage response) => InInviteTransaction(invite, "ACK", response.Get("To")!);

    private void SendCancel() => _core.SendRequest(InInviteTransaction(_invite, "CANCEL", _invite.Get("To")!), _peer, _transport, _ => { });

    /// <summary>A request with the INVITE's Via, routes, From, Call-ID and CSeq number.</summary>
    private static SipMessage InInviteTransaction(SipMessage invite, string method, string to)
    {
        var request = SipMessage.Request(method, invite.Uri).Add("Via", invite.Get("Via")!);
        foreach (var route in invite.GetAll("Route")) request.Add("Route", route);
        return request.Add("Max-Forwards", "70").Add("From", invite.Get("From")!).Add("To", to)
            .Add("Call-ID", invite.CallId).Add("CSeq", $"{invite.CSeq} {method}");
    }

    private void OnInviteResponse(SipMessage response)
    {
        if (response.Status < 200)
        {
            _provisional = true;
            if (_cancelPending)
            {
                _cancelPending = false;
                SendCancel();
            }
            if (response.Status is 180 or 183 && State == CallState.OutgoingProgress) SetState(CallState.OutgoingRinging, "Remote ringing");
            return;
        }
        if (_cancelled || IsOver) return;
        if (response.Status >= 300)
        {
            Reason = response.Status switch
            {
                486 or 600 => Reason.Busy,
                603 => Reason.Declined,
                404 or 604 => Reason.NotFound,
                401 or 407 => Reason.Unauthorized,
                403 => Reason.Forbidden,
                408 or 480 => Reason.NoResponse,
                _ => Reason.Unknown,
            };
            Finish(CallState.Error, response.ReasonPhrase);
            return;
        }
        _established = true;
        ApplyRemoteMedia(response.Body);
        SetState(CallState.Connected, "Connected");
        SetState(CallState.StreamsRunning, "Streams running");
    }

    private void ApplyRemoteMedia(string body)
    {
        if (body.Length == 0) return;
        _remoteMedia = SdpMedia.Parse(body);
        RemoteParams!.VideoEnabled = _remoteMedia.Video;
        CurrentParams!.VideoEnabled = Params?.VideoEnabled == true && _remoteMedia.Video;
        CurrentParams.UsedVideoPayloadType = CurrentParams.VideoEnabled ? _core.VideoPayloadTypes.FirstOrDefault(p => p.Enabled()) : null;
    }

    /// <summary>A re-INVITE with the given direction; one at a time, the next waits for the answer.</summary>
    private void Reinvite(MediaDirection direction, CallState during, CallState after, string message)
    {
        if (!_established || IsOver) return;
        if (_reinviting)
        {
            _afterReinvite.Enqueue(() => Reinvite(direction, during, after, message));
            return;
        }
        _reinviting = true;
        var before = State;
        _direction = direction;
        SetState(during, message);
        SendSdp("INVITE", Offer(Params?.VideoEnabled == true), response =>
        {
            _reinviting = false;
            if (!IsOver)
            {
                if (response.Status < 300) ApplyRemoteMedia(response.Body);
                SetState(response.Status < 300 ? after : before, response.Status < 300 ? message : response.ReasonPhrase);
            }
            if (_afterReinvite.TryDequeue(out var next)) next();
        });
    }

    private void RespondToInvite(int status, string reason, string? body = null)
    {
        var response = _invite.Response(status, reason, _localTag);
        if (status < 300)
        {
            foreach (var route in _invite.GetAll("Record-Route")) response.Add("Record-Route", route);
            response.Add("Contact", _core.ContactFor(_account, _peer, _transport));
        }
        if (body is not null)
        {
            response.Add("Content-Type", "application/sdp");
            response.Body = body;
            Retransmit(response, _inviteSource!);
        }
        _core.Respond(_invite, response, _inviteSource!);
    }

    /// <summary>A 2xx to an INVITE is sent again over UDP until its ACK arrives.</summary>
    private void Retransmit(SipMessage ok, Source source)
    {
        (_ok, _okSource, _okInterval) = (ok, source, Core.T1);
        _okNext = Environment.TickCount64 + Core.T1;
        _okDeadline = Environment.TickCount64 + 64 * Core.T1;
    }

    internal void Tick(long now)
    {
        if (_ok is null || _okSource is null || _okSource.Link is not null || now < _okNext) return;
        if (now >= _okDeadline)
        {
            _ok = null;
            return;
        }
        _core.TrySend(_ok, _okSource.From, TransportType.Udp);
        _okInterval = Math.Min(_okInterval * 2, Core.T2);
        _okNext = now + _okInterval;
    }

    internal void OnAck(SipMessage ack)
    {
        if (_ok is not null && ack.CSeq == _ok.CSeq) _ok = null;
    }

    internal void OnRetransmittedOk(SipMessage ok)
    {
        if (_ack is not null && ok.CSeq == _ack.CSeq) _core.TrySend(_ack, _peer, _transport);
    }

    internal void OnRequest(SipMessage request, Source source)
    {
        switch (request.Method)
        {
            case "CANCEL":
                _core.Respond(request, request.Response(200, "OK"), source);
                if (_incoming && !_established && !IsOver)
                {
                    Reason = Reason.NotAnswered;
                    RespondToInvite(487, "Request Terminated");
                    Finish(CallState.End, "Call cancelled");
                }
                break;
            case "BYE":
                _core.Respond(request, request.Response(200, "OK"), source);
                if (!IsOver) Finish(CallState.End, "Call ended");
                break;
            case "INVITE":
                OnReinvite(request, source);
                break;
            case "REFER":
                var target = Address.Parse(request.Get("Refer-To") ?? string.Empty);
                if (target is null || IsOver)
                {
                    _core.Respond(request, request.Response(400, "Bad Refer-To"), source);
                    break;
                }
                // No NOTIFY reporting the transfer's progress is ever sent back, although RFC 3515
                // expects the receiver of an accepted REFER to send one.
                _core.Respond(request, request.Response(202, "Accepted"), source);
                Send("BYE", null, null);
                Finish(CallState.End, "Call transferred");
                _core.InviteAddressWithParams(target, new CallParams { Account = _account, MediaEncryption = _core.MediaEncryption });
                break;
            // These requests get 200 OK and their bodies are ignored, so a received DTMF INFO or
            // an UPDATE carrying SDP changes nothing here, unlike Linphone, which acts on an
            // UPDATE's SDP.
            case "INFO" or "NOTIFY" or "UPDATE" or "OPTIONS":
                _core.Respond(request, request.Response(200, "OK"), source);
                break;
            default:
                _core.Respond(request, request.Response(501, "Not Implemented"), source);
                break;
        }
    }

    /// <summary>The far side holds (sendonly or inactive) or resumes the call, or changes its media.</summary>
    private void OnReinvite(SipMessage request, Source source)
    {
        if (IsOver)
        {
            _core.Respond(request, request.Response(481, "Call/Transaction Does Not Exist"), source);
            return;
        }
        if (request.Body.Length > 0)
        {
            _remoteMedia = SdpMedia.Parse(request.Body);
            RemoteParams!.VideoEnabled = _remoteMedia.Video;
            CurrentParams!.VideoEnabled = CurrentParams.VideoEnabled && _remoteMedia.Video;
        }
        _remoteTarget = Address.Parse(request.Get("Contact") ?? string.Empty)?.Uri ?? _remoteTarget;
        var ok = request.Response(200, "OK").Add("Contact", _core.ContactFor(_account, _peer, _transport)).Add("Content-Type", "application/sdp");
        ok.Body = Answer();
        Retransmit(ok, source);
        _core.Respond(request, ok, source);
        var held = _remoteMedia.Direction is MediaDirection.SendOnly or MediaDirection.Inactive;
        if (held && State is CallState.StreamsRunning or CallState.Connected) SetState(CallState.PausedByRemote, "Call paused by remote");
        else if (!held && State == CallState.PausedByRemote) SetState(CallState.StreamsRunning, "Streams running");
    }

    private static string WithoutTag(string header) => TagParameter().Replace(header, string.Empty);

    [GeneratedRegex(@";\s*tag=[^;]*", RegexOptions.IgnoreCase)]
    private static partial Regex TagParameter();
}
