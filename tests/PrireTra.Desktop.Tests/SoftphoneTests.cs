/*
 * Runs whole call scenarios between two or three LinphoneSoftphoneService instances registered as
 * extensions 200, 201 and 202 on the same PBX. Phone starts a phone, keeps it in the cleanup list
 * and returns only once it reports Online. CallState and Connect wrap Until, so each step waits
 * for the expected state instead of asserting at once. State on the far side is always awaited
 * this way; direct asserts are used only for what the acting phone's own command sets. Dispose
 * disconnects every phone before disposing any of them.
 */
using PrireTra.Desktop.Services;
using Xunit;
using static PrireTra.Desktop.Tests.TestEnvironment;

namespace PrireTra.Desktop.Tests;

/// <summary>The telephony jobs through LinphoneSoftphoneService, the engine stand-in and the PBX.</summary>
public sealed class SoftphoneTests : IDisposable
{
    /// <summary>
    /// Every phone a test starts must be added here, or Dispose leaves it registered and running.
    /// </summary>
    private readonly List<LinphoneSoftphoneService> _phones = [];

    public void Dispose()
    {
        // Unregistering needs the engine's loop for the PBX's challenge, so the phones stop after.
        foreach (var phone in _phones)
        {
            // Errors are swallowed per phone, so one failing Disconnect, for example on an account
            // whose registration failed, does not stop the others.
            try { phone.Disconnect(); } catch { }
        }
        Thread.Sleep(300);
        foreach (var phone in _phones) phone.Dispose();
    }

    /// <summary>
    /// Transport defaults to udp. The returned phone is already Online, so a test may dial right
    /// away.
    /// </summary>
    private async Task<LinphoneSoftphoneService> Phone(string user, string transport = "udp")
    {
        var phone = await StartPhone(Pbx(user, transport: transport));
        _phones.Add(phone);
        await Until(() => phone.Snapshot.Registration == DesktopRegistrationState.Online, user + " online");
        return phone;
    }

    private static Task CallState(LinphoneSoftphoneService phone, DesktopCallState state, string who) =>
        Until(() => phone.Snapshot.Call == state, $"{who} em {state}");

    /// <summary>
    /// Waits for the callee to ring before checking the caller. Answer is issued only after the
    /// callee reports Ringing, and Connected is then awaited on both sides, caller first.
    /// </summary>
    private static async Task Connect(LinphoneSoftphoneService caller, LinphoneSoftphoneService callee, string number)
    {
        caller.Call(number, false);
        await CallState(callee, DesktopCallState.Ringing, "destino tocando");
        await CallState(caller, DesktopCallState.Ringing, "origem ouvindo tocar");
        callee.Answer(false);
        await CallState(caller, DesktopCallState.Connected, "origem");
        await CallState(callee, DesktopCallState.Connected, "destino");
    }

    [Theory]
    [InlineData("udp")]
    [InlineData("tcp")]
    public async Task AudioCall_RingsAnswersAndHangsUpOnBothSides(string transport)
    {
        var a = await Phone("200", transport);
        var b = await Phone("201", transport);
        await Connect(a, b, "201");
        Assert.Equal("200", b.Snapshot.RemoteNumber);
        Assert.Equal("Ramal 200", b.Snapshot.RemoteName);
        a.Hangup();
        await CallState(b, DesktopCallState.Idle, "destino livre");
        Assert.Equal("Chamada encerrada", b.Snapshot.Status);
    }

    [Fact]
    public async Task Registration_FailsWithItsReason()
    {
        // Two failures happen side by side: a wrong password and a TLS account, which this PBX
        // refuses. Both must end Failed with the reason in the status, and a failed account must
        // refuse to place calls.
        var wrong = await StartPhone(Pbx("200", "errada"));
        var tls = await StartPhone(Pbx("201", transport: "tls"));
        _phones.AddRange([wrong, tls]);
        await Until(() => wrong.Snapshot.Registration == DesktopRegistrationState.Failed, "senha errada recusada");
        await Until(() => tls.Snapshot.Registration == DesktopRegistrationState.Failed, "TLS recusado");
        Assert.StartsWith("Falha no registro · ", wrong.Snapshot.Status);
        Assert.Contains("TLS", tls.Snapshot.Status);
        Assert.Throws<InvalidOperationException>(() => wrong.Call("201", false));
    }

    [Fact]
    public async Task Hold_ShowsOnBothSidesAndResumes()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        await Connect(a, b, "201");
        // ToggleHold sets IsHeld on the local snapshot at once, while Paused on the far side comes
        // later. The third toggle shows that hold works again after a resume, and that a held call
        // can still be hung up.
        a.ToggleHold();
        Assert.True(a.Snapshot.IsHeld);
        await CallState(b, DesktopCallState.Paused, "destino em espera");
        a.ToggleHold();
        await CallState(b, DesktopCallState.Connected, "destino retomado");
        Assert.Equal(DesktopCallState.Connected, a.Snapshot.Call);
        Assert.False(a.Snapshot.IsHeld);
        a.ToggleHold();
        await CallState(b, DesktopCallState.Paused, "destino em espera de novo");
        a.Hangup();
        await CallState(b, DesktopCallState.Idle, "chamada em espera encerrada");
    }

    [Fact]
    public async Task DoNotDisturb_DeclinesAsBusy()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        // Do-not-disturb must refuse a new call as Busy Here and leave the callee Idle, never
        // ringing.
        b.SetDoNotDisturb(true);
        Assert.Equal("Online · Não Perturbe ativo", b.Snapshot.Status);
        a.Call("201", false);
        await Until(() => a.Snapshot.Status == "Falha na chamada · Busy Here", "ocupado");
        Assert.Equal(DesktopCallState.Idle, b.Snapshot.Call);

        // With a call already connected, turning do-not-disturb on must refuse a second caller as
        // busy. The 300 ms pause gives any wrong effect on the connected call time to show before
        // it is checked.
        var c = await Phone("202");
        b.SetDoNotDisturb(false);
        await Connect(a, b, "201");
        b.SetDoNotDisturb(true);
        c.Call("201", false);
        await Until(() => c.Snapshot.Status == "Falha na chamada · Busy Here", "segunda chamada recusada como ocupado");
        await Task.Delay(300);
        Assert.Equal((DesktopCallState.Connected, "200"), (b.Snapshot.Call, b.Snapshot.RemoteNumber));
    }

    [Fact]
    public async Task CallerCancel_And_Decline_EndBothSides()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        // Hanging up before the answer cancels the call and must clear the ringing callee. Decline
        // on the callee must reach the caller as a failure with the reason Decline.
        a.Call("201", false);
        await CallState(b, DesktopCallState.Ringing, "destino tocando");
        a.Hangup();
        await CallState(b, DesktopCallState.Idle, "chamada cancelada no destino");
        a.Call("201", false);
        await CallState(b, DesktopCallState.Ringing, "destino tocando de novo");
        b.Decline();
        await Until(() => a.Snapshot.Status == "Falha na chamada · Decline", "recusada na origem");
    }

    [Fact]
    public async Task Transfer_SendsTheOtherPartyToTheDestination()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        var c = await Phone("202");
        await Connect(a, b, "201");
        // The phone that transfers must drop to Idle. The destination must see the transferred
        // party as the caller, and once answered, that party must see the destination's number.
        a.Transfer("202");
        await CallState(a, DesktopCallState.Idle, "quem transferiu sai da chamada");
        await CallState(c, DesktopCallState.Ringing, "destino da transferência tocando");
        Assert.Equal("201", c.Snapshot.RemoteNumber);
        c.Answer(false);
        await CallState(b, DesktopCallState.Connected, "transferido em ligação");
        Assert.Equal("202", b.Snapshot.RemoteNumber);
    }

    [Fact]
    public async Task Conference_HoldsTheFirstCallAndJoinsTheSecond()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        var c = await Phone("202");
        await Connect(a, b, "201");
        // StartConference must throw while there is only one call. The flow holds the first call,
        // places a second and then merges them, after which the held party is resumed and nothing
        // stays held. Hanging up ends both remote legs.
        Assert.Throws<InvalidOperationException>(a.StartConference);
        a.ToggleHold();
        await CallState(b, DesktopCallState.Paused, "primeira chamada em espera");
        a.Call("202", false);
        await CallState(c, DesktopCallState.Ringing, "segundo participante tocando");
        c.Answer(false);
        await CallState(c, DesktopCallState.Connected, "segundo participante");
        a.StartConference();
        await CallState(b, DesktopCallState.Connected, "primeira chamada retomada na conferência");
        await Until(() => !a.Snapshot.IsHeld, "conferência sem chamada em espera");
        a.Hangup();
        await CallState(b, DesktopCallState.Idle, "conferência encerrada para o primeiro");
        await CallState(c, DesktopCallState.Idle, "conferência encerrada para o segundo");
    }

    [Fact]
    public async Task InviteToConference_JoinsWhenTheParticipantAnswers()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        var c = await Phone("202");
        await Connect(a, b, "201");
        // InviteToConference holds the current call and dials in one step. The original call must
        // be Paused while the participant rings, and it must return once they answer.
        a.InviteToConference("202");
        await CallState(b, DesktopCallState.Paused, "chamada original em espera");
        await CallState(c, DesktopCallState.Ringing, "participante tocando");
        c.Answer(false);
        await CallState(b, DesktopCallState.Connected, "chamada original de volta na conferência");
        Assert.False(a.Snapshot.IsHeld);
    }

    [Fact]
    public async Task InCallControls_MuteDtmfAndRecording()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        await Connect(a, b, "201");
        // Mute must show both in the snapshot and in the engine's MicEnabled flag. The recording
        // must appear under MyDocuments with a name ending in the remote number and .mkv. After
        // hang-up the microphone must be re-enabled, so the next call does not start muted.
        a.ToggleMute();
        Assert.True(a.Snapshot.IsMuted);
        Assert.False(CoreOf(a).MicEnabled);
        a.SendDtmf('5');
        Assert.Equal("Gravação iniciada.", a.ToggleRecording());
        Assert.True(a.Snapshot.IsRecording);
        var recordings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PrireTra", "Gravações");
        Assert.Contains(Directory.GetFiles(recordings), file => file.EndsWith("_201.mkv"));
        a.ToggleRecording();
        Assert.False(a.Snapshot.IsRecording);
        // The pause checks that stopping the recording does not end or change the call on the far
        // side.
        await Task.Delay(300);
        Assert.Equal(DesktopCallState.Connected, b.Snapshot.Call);
        a.Hangup();
        await Until(() => CoreOf(a).MicEnabled, "microfone ligado de novo para a próxima chamada");
    }

    [Fact]
    public async Task VideoCall_OffersVideoAndIsAnsweredWithIt()
    {
        var a = await Phone("200");
        var b = await Phone("201");
        // The callee must see HasVideo while still ringing. It answers with video, and the
        // caller's status must reach the video-connected text.
        a.Call("201", true);
        await CallState(b, DesktopCallState.Ringing, "destino tocando");
        Assert.True(b.Snapshot.HasVideo);
        b.Answer(true);
        await CallState(a, DesktopCallState.Connected, "origem");
        await Until(() => a.Snapshot.Status == "Vídeo conectado", "vídeo conectado");
        Assert.True(a.Snapshot.HasVideo);
    }

    [Fact]
    public async Task Calls_ToNobody_FailAsNotFound()
    {
        var a = await Phone("200");
        // The PBX has no destination for *8, so the call must fail with Not Found and return to
        // Idle.
        a.Call("*8", false);
        await Until(() => a.Snapshot.Status == "Falha na chamada · Not Found", "*8 sem destino no PABX");
        Assert.Equal(DesktopCallState.Idle, a.Snapshot.Call);
    }
}
