/*
 * Keeps the main window alive when the user closes it, raises it for incoming calls, and opens a
 * separate video window beside it during video calls. The window attaches to whatever
 * MainViewModel is set as its DataContext and listens to its PropertyChanged events. Those events
 * are posted to the UI thread, where they set Topmost, restore the window and open or close the
 * video window. _videoWindow holds the one open video window, and _closingVideoWindow tells its
 * Closing handler that this window started the close.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using PrireTra.Desktop.ViewModels;

namespace PrireTra.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// True when any command-line argument equals "--background", ignoring case; it is read once,
    /// when the window is constructed.
    /// </summary>
    private readonly bool _startInBackground = Environment
        .GetCommandLineArgs()
        .Any(argument => string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase));
    private MainViewModel? _viewModel;
    private VideoCallWindow? _videoWindow;
    /// <summary>
    /// Set only while CloseVideoWindow runs, so the video window's Closing handler lets that close
    /// go through.
    /// </summary>
    private bool _closingVideoWindow;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint window, int command);

    public MainWindow()
    {
        InitializeComponent(this);
        // Tunnel routing with handledEventsToo lets these handlers see typing and Enter even when
        // the text box marks the events handled.
        DialNumberInput.AddHandler(InputElement.TextInputEvent, DialNumberTextInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        DialNumberInput.AddHandler(InputElement.KeyDownEvent, DialNumberKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        Closing += OnClosing;
        Opened += (_, _) =>
        {
            if (_startInBackground)
            {
                // Posted rather than set directly, so the minimize runs after the Opened handler
                // has returned.
                Dispatcher.UIThread.Post(
                    () => WindowState = WindowState.Minimized);
            }
        };
        PositionChanged += (_, _) => _videoWindow?.PlaceBeside(this);
        SizeChanged += (_, _) => _videoWindow?.PlaceBeside(this);
        // Any DataContext that is not a MainViewModel passes null, which only detaches the current
        // view model.
        DataContextChanged += (_, _) => ConnectViewModel(DataContext as MainViewModel);
        Closed += (_, _) =>
        {
            ConnectViewModel(null);
            CloseVideoWindow();
        };
    }

    /// <summary>
    /// The old view model is unsubscribed before the new one is subscribed, so replacing the
    /// DataContext never leaves two handlers attached.
    /// </summary>
    private void ConnectViewModel(MainViewModel? viewModel)
    {
        if (_viewModel is not null)
            _viewModel.PropertyChanged -= ViewModelPropertyChanged;
        _viewModel = viewModel;
        if (_viewModel is not null)
            _viewModel.PropertyChanged += ViewModelPropertyChanged;
    }

    private void DialNumberTextInput(object? sender, TextInputEventArgs e)
    {
        _viewModel?.PlayTypedKeyTones(e.Text);
    }

    private void DialNumberKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter with non-blank text starts a call; any other key passes through untouched.
        if (e.Key != Key.Enter ||
            _viewModel is null ||
            string.IsNullOrWhiteSpace(DialNumberInput.Text))
        {
            return;
        }

        // The typed number is stored before CanExecute, so both the check and Execute see it.
        // Enter is marked handled only when the call actually starts.
        _viewModel.DialNumber = DialNumberInput.Text;
        if (!_viewModel.StartAudioCallCommand.CanExecute(null))
            return;

        _viewModel.StartAudioCallCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// A change to IsInCall posts both the call update and the video update; a change to HasVideo
    /// posts only the video update.
    /// </summary>
    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsIncoming))
            Dispatcher.UIThread.Post(UpdateIncomingPresentation);
        if (e.PropertyName == nameof(MainViewModel.IsInCall))
            Dispatcher.UIThread.Post(UpdateCallPresentation);
        if (e.PropertyName is nameof(MainViewModel.HasVideo) or nameof(MainViewModel.IsInCall))
            Dispatcher.UIThread.Post(UpdateVideoWindow);
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a user close is cancelled and turned into a minimize; closes for shutdown or by an
        // owner go through.
        if (e.CloseReason != WindowCloseReason.WindowClosing)
            return;
        e.Cancel = true;
        if (_viewModel?.IsInCall == true)
        {
            Topmost = false;
            WindowState = WindowState.Minimized;
        }
        else
        {
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// An incoming call that is active brings the window to front; an outgoing call drops Topmost.
    /// With no call, Topmost is cleared unless a call is still ringing.
    /// </summary>
    private void UpdateCallPresentation()
    {
        if (_viewModel?.IsInCall == true)
        {
            if (_viewModel.IsIncoming)
                BringCallToFront();
            else
                Topmost = false;
        }
        else if (_viewModel?.IsIncoming != true)
        {
            Topmost = false;
        }
    }

    /// <summary>
    /// A minimized window is restored before Show and Activate. On Windows, the native handle is
    /// also passed to ShowWindowAsync and SetForegroundWindow, and these steps are skipped when
    /// there is no handle.
    /// </summary>
    private void BringCallToFront()
    {
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Show();
        Topmost = true;
        Activate();
        if (!OperatingSystem.IsWindows())
            return;

        var windowHandle = TryGetPlatformHandle()?.Handle ?? nint.Zero;
        if (windowHandle == nint.Zero)
            return;
        ShowWindowAsync(windowHandle, 9);
        SetForegroundWindow(windowHandle);
    }

    private void UpdateIncomingPresentation()
    {
        if (_viewModel?.IsIncoming == true)
            BringCallToFront();
        else
            Topmost = false;
    }

    private void UpdateVideoWindow()
    {
        if (_viewModel?.IsInCall != true || !_viewModel.HasVideo)
        {
            CloseVideoWindow();
            return;
        }

        // Only one video window exists at a time, so a window that is already open is kept.
        if (_videoWindow is not null)
            return;

        var video = new VideoCallWindow
        {
            DataContext = _viewModel
        };
        video.VideoHostReady += (host, toolbarHeight) => RunVideoShellOperation(
            () => _viewModel?.AttachVideoHostWindow(host, toolbarHeight));
        video.VideoHostClosed += () => _viewModel?.DetachVideoHostWindow();
        video.Closing += (_, args) =>
        {
            // The video window may close for real when this window closes it, on shutdown or with
            // its owner, or when the call or its video has ended; otherwise the user's close just
            // minimizes it.
            if (args.CloseReason != WindowCloseReason.WindowClosing ||
                _closingVideoWindow || _viewModel?.IsInCall != true || !_viewModel.HasVideo)
                return;
            args.Cancel = true;
            video.WindowState = WindowState.Minimized;
        };
        // Clears the field however the window closed, so a later update can open a new one.
        video.Closed += (_, _) => _videoWindow = null;
        _videoWindow = video;
        // Show(this) makes this window the owner. PositionChanged and SizeChanged then keep the
        // video window placed beside it.
        video.Show(this);
        video.PlaceBeside(this);
        video.Activate();
    }

    private void CloseVideoWindow()
    {
        // The field is cleared before Close, so a reentrant call finds nothing to close.
        // DetachVideoHostWindow still runs after Close, even if Close threw.
        var closing = _videoWindow;
        _videoWindow = null;
        if (closing is null)
            return;
        _closingVideoWindow = true;
        try
        {
            closing.Close();
        }
        catch
        {
        }
        finally
        {
            _closingVideoWindow = false;
        }
        _viewModel?.DetachVideoHostWindow();
    }

    /// <summary>
    /// Runs the action and discards any exception it throws.
    /// </summary>
    private static void RunVideoShellOperation(Action operation)
    {
        try
        {
            operation();
        }
        catch
        {
        }
    }
}
