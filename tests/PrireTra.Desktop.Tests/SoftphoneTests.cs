using PrireTra.Desktop.Services;
using Xunit;
using static PrireTra.Desktop.Tests.TestEnvironment;

namespace PrireTra.Desktop.Tests;

/// <summary>The telephony jobs through LinphoneSoftphoneService, the engine stand-in and the PBX.</summary>
public sealed class SoftphoneTests : IDisposable
{
    private readonly List<LinphoneSoftphoneService> _phones = [];

    public void Dispose()
    {
        foreach (var phone in _phones)
        {
            try { phone.Disconnect(); } catch { }
            phone.Dispose();
        }
        Thread.Sleep(300);
    }

    private async Task<LinphoneSoftphoneService> Phone(string user, string transport = "udp")
    {
        var phone = new LinphoneSoftphoneService();
        _phones.Add(phone);
        phone.Initialize();
        await phone.RegisterAsync(Pbx(user, transport: transport));
        await Until(() => phone.Snapshot.Registration == DesktopRegistrationState.Online, user + " online");
        return phone;
    }

    private static Task CallState(LinphoneSoftphoneService phone, DesktopCallState state, string who) =>
        Until(() => phone.Snapshot.Call == state, $"{who} em {state}");

    private static async Task Connect(LinphoneSoftphoneService caller, LinphoneSoftphoneService callee, string number)
    {
        caller.Call(number, false);
        await CallState(callee, DesktopCallState.Ringing, "destino tocando");
        await CallState(caller, DesktopCallState.Outgoing, "origem chamando");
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
}
