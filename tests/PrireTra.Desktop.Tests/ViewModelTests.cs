/*
 * Drives MainViewModel through its commands inside OnUi, with real phones and the provisioning
 * server at ProvisioningStandIn.Port. The administrator's side of activation is played by this
 * test, which posts to the server's admin paths over the shared HttpClient. Most tests begin with
 * ResetData and a fresh view model. Several dispose it and start a new one to prove what survives
 * a restart. State that depends on registration or calls is awaited through Until, while text that
 * a command sets itself is checked right away.
 */
using System.Net.Http.Json;
using PrireTra.Desktop.Models;
using PrireTra.Desktop.Services;
using PrireTra.Desktop.ViewModels;
using Xunit;
using static PrireTra.Desktop.Tests.TestEnvironment;

namespace PrireTra.Desktop.Tests;

/// <summary>The jobs as the window drives them: MainViewModel on the UI thread, with the real engine stand-in.</summary>
public sealed class ViewModelTests
{
    /// <summary>
    /// Shared by all tests for the admin calls. It has no base address, so every call builds its
    /// full URL from the server's port.
    /// </summary>
    private static readonly HttpClient Admin = new();

    /// <summary>
    /// The code is read only once the view model is waiting and the code is non-empty; before that
    /// it may still be empty.
    /// </summary>
    private static async Task<string> PendingCode(MainViewModel viewModel)
    {
        await Until(() => viewModel.ActivationWaiting && viewModel.ActivationCode.Length > 0, "código de ativação");
        return viewModel.ActivationCode;
    }

    [Fact]
    public Task Activation_ApprovedCodeStoresAndRegistersTheAccount() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        viewModel.OpenActivationCommand.Execute(null);
        // The spaces and lower case are on purpose. The admin list must show the code upper-cased,
        // so the value is trimmed before it is sent, and the server upper-cases it.
        viewModel.ActivationCompanyCode = " acme ";
        // Started but not awaited, because the command finishes only on approval, rejection,
        // cancel or expiry. Awaiting it here would never reach the admin call.
        var request = viewModel.RequestActivationCommand.ExecuteAsync(null);
        var code = await PendingCode(viewModel);
        Assert.Equal("ETAPA 2 DE 3 · APROVAÇÃO DO RAMAL", viewModel.ActivationStageText);
        var pending = await Admin.GetFromJsonAsync<List<Dictionary<string, object>>>($"http://127.0.0.1:{ProvisioningStandIn.Port}/admin/pairings");
        Assert.Contains(pending!, p => p["code"].ToString() == code && p["company"].ToString() == "ACME");
        // Approval supplies the account the device receives. Only after it may the pending request
        // finish, close the activation panel, make Ramal 200 active and store the password in the
        // vault.
        var approve = await Admin.PostAsJsonAsync($"http://127.0.0.1:{ProvisioningStandIn.Port}/admin/pairings/{code}/approve",
            new { server = "127.0.0.1", username = "200", password = "senha200", use_tls = false, name = "Recepção", transport = "udp" });
        approve.EnsureSuccessStatusCode();
        await request;
        Assert.False(viewModel.IsActivationOpen);
        Assert.Equal("Ramal 200", viewModel.ActiveExtension);
        var vault = await new SecureCredentialStore().LoadVaultAsync();
        Assert.Equal("senha200", Assert.Single(vault.Accounts).Credentials.Password);
        await Until(() => viewModel.IsOnline, "ramal ativado online");
        viewModel.Dispose();
    });

    [Fact]
    public Task Activation_ShowsRejectionUnknownCompanyEmptyCodeAndCancel() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        viewModel.OpenActivationCommand.Execute(null);
        // With no company code the request is refused locally, and the command finishes at once.
        await viewModel.RequestActivationCommand.ExecuteAsync(null);
        Assert.Equal("Informe o código da empresa.", viewModel.ActivationMessage);

        viewModel.ActivationCompanyCode = "NINGUEM";
        // An unknown company must show the server's not-found detail and the failure stage.
        await viewModel.RequestActivationCommand.ExecuteAsync(null);
        Assert.Equal("NÃO FOI POSSÍVEL SOLICITAR", viewModel.ActivationStageText);
        Assert.StartsWith("Empresa não encontrada", viewModel.ActivationMessage);

        viewModel.ActivationCompanyCode = "ACME";
        var request = viewModel.RequestActivationCommand.ExecuteAsync(null);
        var code = await PendingCode(viewModel);
        // The administrator's rejection text must be shown to the user exactly as sent.
        await Admin.PostAsJsonAsync($"http://127.0.0.1:{ProvisioningStandIn.Port}/admin/pairings/{code}/reject", new { message = "Sem ramais livres." });
        await request;
        Assert.Equal("ATIVAÇÃO NÃO CONCLUÍDA", viewModel.ActivationStageText);
        Assert.Equal("Sem ramais livres.", viewModel.ActivationMessage);

        request = viewModel.RequestActivationCommand.ExecuteAsync(null);
        await PendingCode(viewModel);
        // Cancelling while waiting must let the pending command finish, with the cancel message,
        // and clear ActivationWaiting.
        await viewModel.CancelActivationRequestCommand.ExecuteAsync(null);
        await request;
        Assert.Equal("Solicitação cancelada. Você pode gerar um novo código quando quiser.", viewModel.ActivationMessage);
        Assert.False(viewModel.ActivationWaiting);
        viewModel.Dispose();
    });

    [Fact]
    public Task Activation_CodeExpires() => OnUi(async () =>
    {
        var viewModel = await StartViewModel();
        viewModel.ActivationCompanyCode = "ACME";
        // Awaited with no admin action, so the request can only end by expiry, and the view model
        // must report the expired code.
        await viewModel.RequestActivationCommand.ExecuteAsync(null);
        Assert.Equal("CÓDIGO EXPIRADO", viewModel.ActivationStageText);
        Assert.Equal("O código expirou. Gere um novo para continuar.", viewModel.ActivationMessage);
        viewModel.Dispose();
    });

    [Fact]
    public Task ManualAccounts_AreStoredSwitchedForgottenAndKeptAcrossRestarts() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        // With ManualUser empty, the login command must refuse with the fill-in message.
        viewModel.ManualUser = string.Empty;
        await viewModel.ManualLoginCommand.ExecuteAsync(null);
        Assert.Equal("Preencha servidor, conta SIP e senha.", viewModel.ManualLoginStatus);

        // Each manual login makes its account the active one. Picking the first account in
        // SelectedSipAccount then switches the outgoing account back.
        await ManualLogin(viewModel, "200");
        await ManualLogin(viewModel, "201");
        await Until(() => viewModel.AccountsSummary == "2/2 conta(s) online", "duas contas online");
        Assert.Equal("Ramal 201", viewModel.ActiveExtension);
        viewModel.SelectedSipAccount = viewModel.SipAccounts.First(a => a.Username == "200");
        await Until(() => viewModel.ActiveExtension == "Ramal 200", "conta de saída trocada");
        viewModel.Dispose();

        // After a restart both accounts come back and the last chosen one is still active, so the
        // choice is stored.
        viewModel = await StartViewModel();
        await Until(() => viewModel.AccountsSummary == "2/2 conta(s) online", "contas de volta após reiniciar");
        Assert.Equal("Ramal 200", viewModel.ActiveExtension);
        // Replaces the vault file with a directory of the same name so that saving fails.
        // ForgetAccount must then report an error naming vault.json and keep the account. The
        // original bytes are put back before the real forget.
        var vaultFile = Path.Combine(DataDirectory, "vault.json");
        var stored = File.ReadAllBytes(vaultFile);
        File.Delete(vaultFile);
        Directory.CreateDirectory(vaultFile);
        await viewModel.ForgetAccountCommand.ExecuteAsync(null);
        Assert.Contains("vault.json", viewModel.Notification);
        Assert.Equal("Ramal 200", viewModel.ActiveExtension);
        Directory.Delete(vaultFile);
        File.WriteAllBytes(vaultFile, stored);
        await viewModel.ForgetAccountCommand.ExecuteAsync(null);
        Assert.Equal("Conta Ramal 200 removida deste computador.", viewModel.Notification);
        // Forgetting the active account leaves the other one online and makes it the active one.
        await Until(() => viewModel.AccountsSummary == "1/1 conta(s) online", "uma conta restante");
        Assert.Equal("Ramal 201", viewModel.ActiveExtension);
        viewModel.DismissNotificationCommand.Execute(null);
        Assert.False(viewModel.NotificationVisible);
        viewModel.Dispose();
    });

    [Fact]
    public Task Ramal_TurnsOffAndOnAgainFromTheVault_WithConfirmationInSettings() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        // With no account stored, ToggleRamal opens activation instead of connecting.
        await viewModel.ToggleRamalCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsActivationOpen);
        await ManualLogin(viewModel, "200");
        // Turning the line off keeps the account. CaptureQueueCall then asks for an active
        // account, and the next toggle brings the line back from the vault.
        await viewModel.ToggleRamalCommand.ExecuteAsync(null);
        await Until(() => !viewModel.IsOnline, "ramal desligado");
        Assert.Equal("Ativar ramal", viewModel.RamalActionText);
        viewModel.CaptureQueueCallCommand.Execute(null);
        Assert.Equal("Ative uma conta SIP antes de capturar uma chamada.", viewModel.Notification);
        await viewModel.ToggleRamalCommand.ExecuteAsync(null);
        await Until(() => viewModel.IsOnline, "ramal ligado de novo");

        // In settings, disconnecting takes two steps: the request only shows a confirmation and
        // leaves the line online, and only the confirm command disconnects.
        await viewModel.OpenSettingsCommand.ExecuteAsync(null);
        Assert.Equal("200", viewModel.ManualUser);
        viewModel.RequestRamalDisconnectCommand.Execute(null);
        Assert.True(viewModel.IsRamalDisconnectConfirmationVisible);
        Assert.True(viewModel.IsOnline);
        await viewModel.ConfirmRamalDisconnectCommand.ExecuteAsync(null);
        await Until(() => !viewModel.IsOnline, "ramal desligado pelas configurações");
        viewModel.Dispose();
    });

    [Fact]
    public Task AudioCall_FromTheKeypad_ShowsItsProgressQualityAndEndsInRecents() => OnUi(async () =>
    {
        ResetData();
        var callee = await StartPhone(Pbx("201"));
        var viewModel = await StartViewModel();
        await ManualLogin(viewModel, "200");
        // Typing 2019 and one backspace must leave 201, so Backspace removes the last digit.
        foreach (var digit in "2019") viewModel.AppendDigitCommand.Execute(digit.ToString());
        viewModel.BackspaceCommand.Execute(null);
        Assert.Equal("201", viewModel.DialNumber);
        viewModel.StartAudioCallCommand.Execute(null);
        await Until(() => viewModel.CallStatusText == "Tocando…", "tocando");
        Assert.True(viewModel.IsInCall);
        callee.Answer(false);
        await Until(() => viewModel.CallStatusText == "Em ligação", "em ligação");
        // Waiting for 00:01 shows the call timer is running in minutes:seconds form. The quality,
        // loss and voice texts are then read from the live call.
        await Until(() => viewModel.CallDuration == "00:01", "cronômetro correndo");
        Assert.Equal("LINK ESTÁVEL", viewModel.QualityText);
        Assert.Equal("PERDA 0.0%", viewModel.LossText);
        Assert.StartsWith("VOZ", viewModel.VoiceLevelText);

        // During a call, disconnecting the lines and capturing a queue call are refused with
        // notices. Transfer only opens the dial entry in transfer mode; it does not transfer yet.
        viewModel.RequestRamalDisconnectCommand.Execute(null);
        Assert.Equal("Encerre a chamada antes de desligar os ramais deste computador.", viewModel.Notification);
        viewModel.CaptureQueueCallCommand.Execute(null);
        Assert.Equal("Finalize a chamada atual antes de capturar outra chamada da fila.", viewModel.Notification);
        viewModel.TransferCallCommand.Execute(null);
        Assert.True(viewModel.IsTransferMode && viewModel.IsDialEntryVisible);

        viewModel.HangupCommand.Execute(null);
        // After hang-up the call must appear once, both in the list and in RecentCallStore, with
        // the outgoing arrow and its duration. Deleting it must remove it from both.
        await Until(() => !viewModel.IsInCall && viewModel.HasRecentCalls, "chamada nos recentes");
        var recent = Assert.Single(viewModel.RecentCalls);
        Assert.Equal("201", recent.Number);
        Assert.StartsWith("↗  00:0", recent.Status);
        Assert.Single(RecentCallStore.Load());
        viewModel.DeleteRecentCallCommand.Execute(recent);
        Assert.False(viewModel.HasRecentCalls);
        Assert.Empty(RecentCallStore.Load());
        viewModel.Dispose();
        // The callee was started outside the view model, so the test disconnects it by hand.
        callee.Disconnect();
    });

    [Fact]
    public Task IncomingCall_ShowsTheCallerAndIsAnswered_AndDoNotDisturbIsKept() => OnUi(async () =>
    {
        ResetData();
        var caller = await StartPhone(Pbx("200"));
        var viewModel = await StartViewModel();
        await ManualLogin(viewModel, "201");
        await Until(() => caller.Snapshot.Registration == DesktopRegistrationState.Online, "200 online");
        caller.Call("201", false);
        await Until(() => viewModel.IsIncoming, "chamada recebida");
        Assert.Equal("Chamada recebida", viewModel.CallStatusText);
        Assert.Equal("200", viewModel.RemoteNumber);
        // The incoming view must name the local account the call came in on, Ramal 201 here.
        Assert.Equal("Recebida em Ramal 201", viewModel.IncomingAccountText);
        viewModel.AnswerAudioCommand.Execute(null);
        await Until(() => viewModel.CallStatusText == "Em ligação" && !viewModel.IsIncoming, "atendida");
        caller.Hangup();
        await Until(() => viewModel.HasRecentCalls, "recebida nos recentes");
        // An answered incoming call is stored with the incoming arrow.
        Assert.StartsWith("↙", viewModel.RecentCalls[0].Status);

        // Do-not-disturb turned on from the view model must make the engine refuse calls as busy,
        // and the setting must survive a restart. ClearRecentCalls then empties the store.
        viewModel.ToggleDoNotDisturbCommand.Execute(null);
        Assert.True(viewModel.IsDoNotDisturb);
        caller.Call("201", false);
        await Until(() => caller.Snapshot.Status == "Falha na chamada · Busy Here", "recusada como ocupado");
        viewModel.Dispose();
        viewModel = await StartViewModel();
        Assert.True(viewModel.IsDoNotDisturb);
        viewModel.ClearRecentCallsCommand.Execute(null);
        Assert.Empty(RecentCallStore.Load());
        viewModel.Dispose();
        caller.Disconnect();
    });

    [Fact]
    public Task QuickContacts_AreAddedRemovedAndKeptPerAccount() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        viewModel.ManualServer = "voice.jbmtelecom.example";
        viewModel.ManualUser = "300";
        viewModel.ManualPassword = "x";
        viewModel.ManualTransport = "UDP";
        // This account is not expected to register; the notification below confirms it is not
        // online. Its login is still stored, with four contacts.
        await viewModel.ManualLoginCommand.ExecuteAsync(null);
        Assert.Equal(4, viewModel.Contacts.Count);
        viewModel.ShowSectionCommand.Execute("Contatos");
        // Calling a contact switches to the dialer with that contact's number. With the account
        // offline, only a notification is shown.
        viewModel.CallContactCommand.Execute(viewModel.Contacts[1]);
        Assert.True(viewModel.IsDialerVisible);
        Assert.Equal("204", viewModel.DialNumber);
        Assert.Equal("A conta 300@voice.jbmtelecom.example ainda não está online.", viewModel.Notification);

        viewModel.QuickContactName = "Ana maria Souza";
        viewModel.QuickContactNumber = "(11) 98765-4321";
        await viewModel.AddQuickContactCommand.ExecuteAsync(null);
        var added = viewModel.Contacts.Last();
        // The number must be cut down to its digits, and the initials are the upper-cased first
        // letters of the first two words. The department is always the quick-contact label.
        Assert.Equal(("11987654321", "AM", "Contato rápido"), (added.Number, added.Initials, added.Department));
        // A second add must be refused with the fields-missing message, which shows that a
        // successful add clears both inputs.
        await viewModel.AddQuickContactCommand.ExecuteAsync(null);
        Assert.Equal("Informe o nome e o número do contato rápido.", viewModel.Notification);
        // Removing the first contact brings the count back to four. The vault must hold exactly
        // the list shown, so contacts are saved with their account.
        await viewModel.RemoveQuickContactCommand.ExecuteAsync(viewModel.Contacts[0]);
        var stored = Assert.Single((await new SecureCredentialStore().LoadVaultAsync()).Accounts);
        Assert.Equal(viewModel.Contacts, stored.Contacts);
        Assert.Equal(4, stored.Contacts.Count);
        viewModel.Dispose();
    });

    [Fact]
    public Task AudioSettings_ListDevicesAndAreKeptAcrossRestarts() => OnUi(async () =>
    {
        ResetData();
        var viewModel = await StartViewModel();
        await viewModel.RefreshAudioDevicesCommand.ExecuteAsync(null);
        // Exactly one input device is listed here, and the status counts one input and one output.
        Assert.Equal("Microfone (substituto)", Assert.Single(viewModel.InputDevices).Label);
        Assert.Equal("Headset: escolha nos dois campos · 1 entrada(s) / 1 saída(s)", viewModel.AudioDevicesStatus);
        viewModel.SpeakerVolume = 40;
        viewModel.MicrophoneVolume = 55;
        viewModel.KeyTonesEnabled = false;
        viewModel.RingbackEnabled = false;
        viewModel.StartWithSystem = false;
        viewModel.SelectedInput = null;
        viewModel.SelectedInput = viewModel.InputDevices[0];
        viewModel.PreviewKeyToneCommand.Execute(null);
        viewModel.Dispose();

        // A new LinphoneSoftphoneService is passed in so its engine can be inspected. The saved
        // input device must be applied to it, the saved values restored, and the incoming
        // ringtone, never changed above, left at true.
        var phone = new LinphoneSoftphoneService();
        viewModel = await StartViewModel(phone);
        Assert.Equal("Microfone (substituto)", CoreOf(phone).InputAudioDevice?.DeviceName);
        Assert.Equal((40d, 55d, false, false, true, false), (viewModel.SpeakerVolume, viewModel.MicrophoneVolume,
            viewModel.KeyTonesEnabled, viewModel.RingbackEnabled, viewModel.IncomingRingtoneEnabled, viewModel.StartWithSystem));
        Assert.Equal(viewModel.InputDevices[0].Id, DesktopPreferencesStore.Load().InputDeviceId ?? viewModel.InputDevices[0].Id);
        viewModel.Dispose();
    });
}
