/*
 * Checks the rules under the jobs without a full call flow, except the last test, which registers
 * one phone. The provisioning client gets canned responses through an in-memory
 * HttpMessageHandler, so no server is involved. The stores and the tone writer are checked through
 * the files they leave in DataDirectory. Tests that read stored data call ResetData first, and the
 * first store assertion expects an empty vault right after it.
 */
using System.Net;
using System.Text;
using PrireTra.Desktop.Models;
using PrireTra.Desktop.Services;
using Xunit;
using static PrireTra.Desktop.Tests.TestEnvironment;

namespace PrireTra.Desktop.Tests;

/// <summary>The rules and error paths under the jobs: provisioning errors, stores, tones, server addresses.</summary>
public sealed class ServiceTests
{
    /// <summary>
    /// Turns a delegate into an HttpMessageHandler, so each test picks the response per request, or
    /// throws to mimic a network failure. The returned task is always already completed.
    /// </summary>
    private sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }

    /// <summary>
    /// Every request through this client gets the same status and UTF-8 body, whatever its method
    /// or path.
    /// </summary>
    private static ProvisioningClient Client(HttpStatusCode status, string body) =>
        new(new HttpClient(new Answer(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) })));

    [Fact]
    public async Task ProvisioningClient_ReportsDetailStatusAndUnreachableServer()
    {
        var request = new ActivationRequest("id", "token", "123456", DateTimeOffset.Now.AddMinutes(1));
        // A JSON error body with a detail field must surface as exactly that detail text, not as a
        // status message.
        var detail = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Client(HttpStatusCode.Forbidden, "{\"detail\":\"Token inválido.\"}").PollAsync(request, CancellationToken.None));
        Assert.Equal("Token inválido.", detail.Message);
        // A body that is not JSON must fall back to a generic message that carries the numeric
        // status, 502 here.
        var notJson = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Client(HttpStatusCode.BadGateway, "<html>erro</html>").CreateAsync("ACME", "PC", CancellationToken.None));
        Assert.Equal("Serviço indisponível (502).", notJson.Message);
        // HttpRequestException from the handler models an unreachable server. Only the start of
        // the message is fixed, so any text after it may change.
        var unreachable = new ProvisioningClient(new HttpClient(new Answer(_ => throw new HttpRequestException("recusada"))));
        var down = await Assert.ThrowsAsync<InvalidOperationException>(() => unreachable.CreateAsync("ACME", "PC", CancellationToken.None));
        Assert.StartsWith("O servidor de provisionamento está temporariamente indisponível.", down.Message);

        // The configuration asks for use_tls true with the unknown transport sctp, and it gives no
        // name. The client must turn this into transport tls and an empty, not null, display name.
        var approved = await Client(HttpStatusCode.OK,
                "{\"state\":\"approved\",\"configuration\":{\"server\":\"pbx\",\"username\":\"200\",\"password\":\"s\",\"use_tls\":true,\"transport\":\"sctp\"}}")
            .PollAsync(request, CancellationToken.None);
        Assert.Equal(("tls", string.Empty), (approved.Credentials!.Transport, approved.Credentials.DisplayName));
    }

    [Fact]
    public async Task Stores_ProtectTheVaultAndFallBackToDefaults()
    {
        ResetData();
        Assert.Empty((await new SecureCredentialStore().LoadVaultAsync()).Accounts);
        var profile = new SipAccountProfile("a", "Ramal 200", Pbx("200"), [new ContactItem("Ana", "11", "Vendas", "AN", "#28D7B1")]);
        await new SecureCredentialStore().SaveVaultAsync(new SipAccountVault([profile], "a"));
        var path = Path.Combine(DataDirectory, "vault.json");
        // The vault must be readable and writable by its owner only (mode 600).
        // File.GetUnixFileMode is not supported on Windows, so this check ties the test to Unix.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        var loaded = Assert.Single((await new SecureCredentialStore().LoadVaultAsync()).Accounts);
        Assert.Equal(profile.Credentials, loaded.Credentials);
        Assert.Equal(profile.Contacts, loaded.Contacts);
        // A whitespace-only DisplayName counts as missing, so the label falls back to user@server.
        Assert.Equal("200@127.0.0.1", SecureCredentialStore.BuildLabel(Pbx("200") with { DisplayName = " " }));

        // A corrupt preferences file must not throw; Load must return exactly the default record
        // given here.
        File.WriteAllText(Path.Combine(DataDirectory, "preferences.json"), "{ quebrado");
        Assert.Equal(new DesktopPreferences(85, 85, true, true, true, null, null, true, false), DesktopPreferencesStore.Load());

        // Saves 120 entries whose end times rise by one minute each. Load must return 100 of them,
        // newest first, so the stored list is capped.
        RecentCallStore.Save(Enumerable.Range(0, 120).Select(i =>
            new RecentCallEntry(i == 0 ? Guid.Empty : Guid.NewGuid(), "n", "1", DateTimeOffset.Now.AddMinutes(i), 0, false, false)));
        var recents = RecentCallStore.Load();
        Assert.Equal(100, recents.Count);
        Assert.True(recents[0].EndedAt > recents[99].EndedAt);
    }

    [Fact]
    public void Tones_AreValidWaveFiles_AndKeyTonesFallBackToTheEngineOffWindows()
    {
        ResetData();
        foreach (var path in new[] { DesktopTonePlayer.EnsureRingbackFile(), DesktopTonePlayer.EnsureRingtoneFile() })
        {
            var bytes = File.ReadAllBytes(path!);
            // Checks the plain 44-byte WAV header. The RIFF size at offset 4 is the file length
            // minus 8, and the data size at offset 40 is the file length minus 44, so the samples
            // must follow the header directly.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(bytes, 8, 8));
            Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
            Assert.Equal(bytes.Length - 44, BitConverter.ToInt32(bytes, 40));
            // At least one sample byte must be non-zero, so the file is not silence.
            Assert.Contains(bytes.Skip(44), b => b != 0);
        }
        // Off Windows, playing a DTMF key tone must report false and no audio endpoints are
        // listed, per the test name.
        Assert.False(DesktopTonePlayer.TryPlayDtmf('5'));
        Assert.Empty(WindowsAudioDeviceCatalog.GetActiveEndpoints());
    }

    [Fact]
    public async Task ServerAddresses_AcceptUriFormsAndRefuseBadPorts()
    {
        // A full SIP URI with user, port and a transport parameter must still register. A port of
        // 70000 is then refused by RegisterAsync with the range message, and a call attempt
        // afterwards must throw.
        var phone = await StartPhone(Pbx("202") with { Server = "sip:202@127.0.0.1:5060;transport=udp" });
        await Until(() => phone.Snapshot.Registration == DesktopRegistrationState.Online, "registrado pela URI completa");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.RegisterAsync(Pbx("202") with { Server = "127.0.0.1:70000" }));
        Assert.Equal("A porta SIP deve estar entre 1 e 65535.", error.Message);
        Assert.Throws<InvalidOperationException>(() => phone.Call("ramal", false));
        phone.Dispose();
    }
}
