using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using PrireTra.Desktop;
using PrireTra.Desktop.Models;
using PrireTra.Desktop.Services;
using PrireTra.Desktop.ViewModels;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(PrireTra.Desktop.Tests.TestEnvironment))]

namespace PrireTra.Desktop.Tests;

/// <summary>
/// One data directory and one provisioning stand-in for the whole run, set before the program's
/// stores read their paths; the SIP tests use the PBX from stubs/pbx on 127.0.0.1:5060.
/// </summary>
public static class TestEnvironment
{
    public static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "priretra-tests-" + Environment.ProcessId);
    public static readonly Provisioning.ProvisioningServer ProvisioningStandIn;

    static TestEnvironment()
    {
        // Several phones, their engines and the UI share two cores; start-up work must not wait for
        // the thread pool to grow.
        ThreadPool.SetMinThreads(16, 16);
        Directory.CreateDirectory(DataDirectory);
        Environment.SetEnvironmentVariable("PRIRETRA_DATA_DIRECTORY", DataDirectory);
        Environment.SetEnvironmentVariable("HOME", DataDirectory);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataDirectory, "xdg"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(DataDirectory, "Documents"));
        ProvisioningStandIn = new Provisioning.ProvisioningServer(18089, ["ACME"], TimeSpan.FromSeconds(8));
        Environment.SetEnvironmentVariable("PRIRETRA_PROVISIONING_URL", ProvisioningStandIn.PairingsUrl);
    }

    [ModuleInitializer]
    internal static void Initialize() => RuntimeHelpers.RunClassConstructor(typeof(TestEnvironment).TypeHandle);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(TestEnvironment).Assembly);

    /// <summary>Runs on the UI thread, where the view model and its timers live.</summary>
    public static Task<T> OnUi<T>(Func<Task<T>> action) => Session.Dispatch(action, CancellationToken.None);

    public static Task OnUi(Func<Task> action) => Session.Dispatch(async () => { await action(); return true; }, CancellationToken.None);

    /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Esperado: " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>Clears what the program keeps in the data directory.</summary>
    public static void ResetData()
    {
        foreach (var file in Directory.GetFiles(DataDirectory)) File.Delete(file);
    }

    /// <summary>
    /// A view model as the program starts it, once its start-up has run: ready to activate, or
    /// registering its stored accounts.
    /// </summary>
    public static async Task<MainViewModel> StartViewModel(LinphoneSoftphoneService? phone = null)
    {
        var viewModel = phone is null ? new MainViewModel() : new MainViewModel(phone, new ProvisioningClient(new HttpClient()), new SecureCredentialStore());
        try { await Until(() => viewModel.StatusText is not ("Preparando telefonia" or "Offline"), "telefonia iniciada", 30); }
        catch (TimeoutException timeout) { throw new TimeoutException($"{timeout.Message} ({viewModel.StatusText} / {viewModel.StatusDetail})"); }
        return viewModel;
    }

    /// <summary>Adds an account of the PBX through the manual login, as a user fills it in.</summary>
    public static async Task ManualLogin(MainViewModel viewModel, string user)
    {
        viewModel.ManualServer = "127.0.0.1";
        viewModel.ManualUser = user;
        viewModel.ManualPassword = "senha" + user;
        viewModel.ManualName = "Ramal " + user;
        viewModel.ManualTransport = "UDP";
        await viewModel.ManualLoginCommand.ExecuteAsync(null);
        await Until(() => viewModel.SipAccounts.Any(a => a.Username == user && a.RegistrationText == "Online"), user + " online");
    }

    /// <summary>A started phone registering the given account at the PBX.</summary>
    public static async Task<LinphoneSoftphoneService> StartPhone(SipCredentials credentials)
    {
        var phone = new LinphoneSoftphoneService();
        phone.Initialize();
        await phone.RegisterAsync(credentials);
        return phone;
    }

    /// <summary>The engine a phone drives, to read what the surface does not show.</summary>
    public static Linphone.Core CoreOf(LinphoneSoftphoneService phone) =>
        (Linphone.Core)typeof(LinphoneSoftphoneService).GetField("_core", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(phone)!;

    public static SipCredentials Pbx(string user, string? password = null, string transport = "udp") =>
        new("127.0.0.1", user, password ?? "senha" + user, transport == "tls", "Ramal " + user, transport);
}
