/*
 * An Avalonia window hosts a video call: a fixed-height toolbar row on top, with a "connecting"
 * placeholder below it. Its buttons send hang-up and conference requests to the MainViewModel held
 * in DataContext. Once the window opens, it raises VideoHostReady with its native handle and the
 * toolbar height in physical pixels, so a subscriber can place video beneath the toolbar. Closing
 * the window raises VideoHostClosed. PlaceBeside moves the window next to an owner window, but
 * does nothing while _fullScreen is set by the toggle.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrireTra.Desktop.Views;

public sealed class VideoCallWindow : Window
{
    /// <summary>
    /// This height is in device-independent units. It sizes grid row 0 and is converted to physical
    /// pixels before VideoHostReady reports it.
    /// </summary>
    public const int ToolbarHeight = 58;
    private readonly Button _fullScreenButton;
    private bool _fullScreen;
    /// <summary>
    /// The arguments are the native handle and the toolbar height in physical pixels. For example,
    /// 58 at a scaling of 1.25 gives ceil(72.5) = 73.
    /// </summary>
    public event Action<nint, int>? VideoHostReady;
    public event Action? VideoHostClosed;

    public VideoCallWindow()
    {
        Title = "PrireTra · Videochamada";
        Width = 620;
        Height = 620;
        MinWidth = 480;
        MinHeight = 420;
        Background = Brushes.Black;
        // Manual placement leaves the position to whatever Position is set to, as PlaceBeside
        // does.
        WindowStartupLocation = WindowStartupLocation.Manual;

        var titleArea = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Spacing = 1,
            Children =
            {
                new TextBlock { Text = "Vídeo PELROBEX HD", Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 15 },
                new TextBlock { Text = "Chamada segura em andamento", Foreground = new SolidColorBrush(Color.Parse("#65B7D7")), FontSize = 10 },
            },
        };
        var conferenceButton = CreateToolbarButton("＋  Conferência", "#12384C");
        conferenceButton.Click += async (_, _) => await PromptConferenceAsync();
        var hangupButton = CreateToolbarButton("Encerrar", "#EF476F");
        // If DataContext is not a MainViewModel, the click does nothing.
        hangupButton.Click += (_, _) => (DataContext as ViewModels.MainViewModel)?.HangupFromVideoWindow();
        _fullScreenButton = CreateToolbarButton("⛶  Tela cheia", "#12384C");
        _fullScreenButton.Click += (_, _) => ToggleFullScreen();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Spacing = 8,
            Children = { conferenceButton, hangupButton, _fullScreenButton },
        };

        // The title and the actions share one grid cell, and their left and right alignments keep
        // them apart.
        var toolbar = new Grid { Background = new SolidColorBrush(Color.Parse("#071B2A")) };
        toolbar.Children.Add(titleArea);
        toolbar.Children.Add(actions);

        var waitingState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "PELROBEX VIDEO",
                    Foreground = new SolidColorBrush(Color.Parse("#39D7E8")),
                    FontWeight = FontWeight.Bold,
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = "Conectando vídeo seguro…",
                    Foreground = new SolidColorBrush(Color.Parse("#6F91A6")),
                    FontSize = 13,
                },
            },
        };

        Grid.SetRow(toolbar, 0);
        Grid.SetRow(waitingState, 1);
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(ToolbarHeight)),
                new RowDefinition(GridLength.Star),
            },
            Children = { toolbar, waitingState },
        };

        Opened += (_, _) =>
        {
            // When no platform handle is available, VideoHostReady is never raised.
            var handle = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            // Math.Max stops a scaling below 1 from shrinking the reported height under 58 pixels.
            if (handle != IntPtr.Zero)
                VideoHostReady?.Invoke(handle, (int)Math.Ceiling(ToolbarHeight * Math.Max(1, RenderScaling)));
        };
        Closed += (_, _) => VideoHostClosed?.Invoke();
    }

    private static Button CreateToolbarButton(string text, string color) => new()
    {
        Content = text,
        Padding = new Thickness(13, 7),
        Background = new SolidColorBrush(Color.Parse(color)),
        Foreground = Brushes.White,
        CornerRadius = new CornerRadius(10),
        FontWeight = FontWeight.SemiBold,
        FontSize = 11,
    };


    /// <summary>
    /// The window goes to the right of the owner with a 10-pixel gap, or to its left if it would
    /// pass the working area's right edge. Both coordinates are then clamped into the working area.
    /// Example: owner at X=100 with width 800 at scale 1, target width 620, and area right 1920
    /// gives left = 910; since 910 + 620 ≤ 1920, it stays there.
    /// </summary>
    public void PlaceBeside(Window owner)
    {
        if (_fullScreen) return;
        var screen = owner.Screens.ScreenFromWindow(owner);
        if (screen is null) return;
        // This window's Width and Height are scaled by the owner's factor too, and a non-positive
        // factor is treated as 1.
        var scale = owner.RenderScaling <= 0 ? 1 : owner.RenderScaling;
        var targetWidth = (int)Math.Ceiling(Width * scale);
        var targetHeight = (int)Math.Ceiling(Height * scale);
        var sourceWidth = (int)Math.Ceiling(owner.Bounds.Width * scale);
        var area = screen.WorkingArea;
        var left = owner.Position.X + sourceWidth + 10;
        if (left + targetWidth > area.Right) left = owner.Position.X - targetWidth - 10;
        // Math.Max keeps the upper bound from falling below area.X when the window is wider than
        // the working area, because Math.Clamp throws when min exceeds max.
        left = Math.Clamp(left, area.X, Math.Max(area.X, area.Right - targetWidth));
        // The top edge follows the owner's top, pulled up just enough that the bottom stays inside
        // the working area.
        var top = Math.Clamp(owner.Position.Y, area.Y, Math.Max(area.Y, area.Bottom - targetHeight));
        Position = new PixelPoint(left, top);
    }

    private void ToggleFullScreen()
    {
        // The window state and the button label both follow this one flag.
        _fullScreen = !_fullScreen;
        WindowState = _fullScreen ? WindowState.FullScreen : WindowState.Normal;
        _fullScreenButton.Content = _fullScreen ? "↙  Sair da tela cheia" : "⛶  Tela cheia";
    }

    private async Task PromptConferenceAsync()
    {
        var input = new TextBox
        {
            PlaceholderText = "Ramal ou número externo",
            FontSize = 16,
            MinWidth = 320,
        };
        // This stays null unless confirm is clicked. Cancelling or closing the dialog from its
        // title bar therefore sends no invite.
        string? destination = null;
        var dialog = new Window
        {
            Title = "Adicionar à conferência",
            Width = 410,
            Height = 240,
            CanResize = false,
            Background = new SolidColorBrush(Color.Parse("#071B2A")),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                CreateToolbarButton("Cancelar", "#29495C"),
                CreateToolbarButton("Ligar e adicionar", "#18C8A4"),
            },
        };
        // The indices match the order the buttons were added: 0 is cancel and 1 is confirm.
        if (buttons.Children[0] is Button cancel) cancel.Click += (_, _) => dialog.Close();
        if (buttons.Children[1] is Button confirm)
            confirm.Click += (_, _) =>
            {
                // The text is trimmed here, and empty or whitespace-only input is discarded after
                // the dialog closes.
                destination = input.Text?.Trim();
                dialog.Close();
            };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(22),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = "Adicionar participante",
                    Foreground = Brushes.White,
                    FontSize = 22,
                    FontWeight = FontWeight.Bold,
                },
                new TextBlock
                {
                    Text = "Informe um ramal ou telefone. A chamada atual ficará em espera até o novo participante atender.",
                    Foreground = new SolidColorBrush(Color.Parse("#8FB5C8")),
                    TextWrapping = TextWrapping.Wrap,
                },
                input,
                buttons,
            },
        };
        // The dialog is modal to this window, so the invite is sent only after it closes.
        await dialog.ShowDialog(this);
        if (!string.IsNullOrWhiteSpace(destination))
            (DataContext as ViewModels.MainViewModel)?.InviteConferenceFromVideoWindow(destination);
    }
}
