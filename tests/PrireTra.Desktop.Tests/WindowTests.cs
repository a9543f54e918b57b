/*
 * Runs two headless UI tests of the main window: one builds it through App under a desktop
 * lifetime and drives the dialer from the keyboard, the other turns on preview mode through
 * environment variables and checks sample data, the settings panel and the owned video window.
 * Both pass their body to OnUi and wait on conditions with Until.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using PrireTra.Desktop.ViewModels;
using PrireTra.Desktop.Views;
using Xunit;
using static PrireTra.Desktop.Tests.TestEnvironment;

namespace PrireTra.Desktop.Tests;

/// <summary>The start and preview jobs: the window as App builds it.</summary>
public sealed class WindowTests
{
    [Fact]
    public Task Start_OpensTheDialerWaitingForActivation_AndClosingMinimizes() => OnUi(async () =>
    {
        ResetData();
        var lifetime = new ClassicDesktopStyleApplicationLifetime();
        // The next assertion depends on App assigning MainWindow to the lifetime during this call.
        new App { ApplicationLifetime = lifetime }.OnFrameworkInitializationCompleted();
        var window = Assert.IsType<MainWindow>(lifetime.MainWindow);
        var viewModel = Assert.IsType<MainViewModel>(window.DataContext);
        window.Show();
        // The dialer checks only start once the status reaches the ready text.
        await Until(() => viewModel.StatusText == "Pronto para ativar", "pronto para ativar");
        Assert.True(viewModel.IsDialerVisible);
        // The first TextBox takes focus so that the typed digits land in DialNumber.
        window.GetLogicalDescendants().OfType<TextBox>().First().Focus();
        window.KeyTextInput("201");
        Assert.Equal("201", viewModel.DialNumber);
        // With no SIP account selected, Enter yields a notification instead of a call.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal("Selecione uma conta SIP para realizar a chamada.", viewModel.Notification);
        // A user close keeps the window shown and only minimizes it.
        window.Close();
        Assert.True(window.IsVisible);
        Assert.Equal(WindowState.Minimized, window.WindowState);
        viewModel.Dispose();
    });

    [Fact]
    public Task Preview_ShowsSampleAccountsContactsAndTheVideoWindow() => OnUi(async () =>
    {
        // Environment variables are process-wide, so the finally block clears them to keep later
        // tests out of preview mode.
        Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW", "1");
        Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW_SETTINGS", "1");
        Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW_VIDEO", "1");
        try
        {
            var viewModel = new MainViewModel();
            var window = new MainWindow { DataContext = viewModel };
            window.Show();
            await Until(() => viewModel.HasVideo, "vídeo de prévia");
            Assert.Equal("2/2 conta(s) online", viewModel.AccountsSummary);
            Assert.Equal(2, viewModel.Contacts.Count);
            Assert.True(viewModel.IsSettingsOpen);
            await Until(() => window.OwnedWindows.OfType<VideoCallWindow>().Any(), "janela de vídeo aberta");
            // The system ending the session closes the window together with its video window.
            var closing = typeof(Window).GetMethod("HandleClosing", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // HandleClosing is not public, so reflection calls it, and the test expects false from
            // it.
            Assert.False((bool)closing.Invoke(window, [WindowCloseReason.OSShutdown])!);
            Assert.Empty(window.OwnedWindows);
            viewModel.Dispose();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW", null);
            Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW_SETTINGS", null);
            Environment.SetEnvironmentVariable("PRIRETRA_PREVIEW_VIDEO", null);
        }
    });
}
