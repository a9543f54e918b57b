using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Views;

/// <summary>
/// The main window's content, built in code like VideoCallWindow: header and status, the account and
/// ramal actions, the dialer, contacts and recents sections, the call panel, and the activation and
/// settings overlays. Every control binds to the MainViewModel in the window's DataContext.
/// </summary>
public partial class MainWindow
{
    /// <summary>An optional override of the content; InitializeComponent prefers it when set.</summary>
    private static Action<MainWindow>? rootBuilder;
    private TextBox DialNumberInput = null!;

    private static readonly IBrush Muted = new SolidColorBrush(Color.Parse("#88A4B5"));
    private static readonly IBrush Accent = new SolidColorBrush(Color.Parse("#49DCE9"));
    private static readonly IBrush Card = new SolidColorBrush(Color.Parse("#0A2032"));
    private static readonly IBrush CardBorder = new SolidColorBrush(Color.Parse("#1B4259"));

    private static void BuildContent(IServiceProvider serviceProvider, MainWindow window)
    {
        window.Width = 440;
        window.Height = 860;
        window.MinWidth = 400;
        window.MinHeight = 640;
        window.Bind(TitleProperty, new Binding("WindowTitle"));

        window.DialNumberInput = new TextBox
        {
            PlaceholderText = "Digite o número ou ramal",
            FontSize = 24,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        window.DialNumberInput.Bind(TextBox.TextProperty, new Binding("DialNumber") { Mode = BindingMode.TwoWay });

        var main = new DockPanel { Margin = new Thickness(18, 14, 18, 10) };
        var header = BuildHeader();
        DockPanel.SetDock(header, Dock.Top);
        var notification = BuildNotificationBar();
        DockPanel.SetDock(notification, Dock.Bottom);
        main.Children.Add(header);
        main.Children.Add(notification);
        main.Children.Add(new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    BuildCallPanel(),
                    BuildDialer(window.DialNumberInput, serviceProvider),
                    BuildContacts(serviceProvider),
                    BuildRecents(serviceProvider),
                },
            },
        });

        window.Content = new Grid
        {
            Children = { main, BuildActivationOverlay(), BuildSettingsOverlay(serviceProvider) },
        };
    }

    private static Control BuildHeader()
    {
        var title = new StackPanel
        {
            Children =
            {
                Label("AppHeaderText", 16, null, FontWeight.Bold),
                Label("HdLabel", 10, Accent),
            },
        };
        var settings = Action("⚙", "OpenSettingsCommand", "ghost");
        ToolTip.SetTip(settings, "Configurações");
        var titleRow = new DockPanel { Children = { Docked(settings, Dock.Right), title } };

        var dot = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0) };
        dot.Bind(Shape.FillProperty, new Binding("StatusBrush"));
        var status = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, Label("StatusText", 14, null, FontWeight.SemiBold) } },
                Label("StatusDetail", 11, Muted),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { Label("ActiveName", 13, null, FontWeight.SemiBold), Label("ActiveExtension", 13, Accent), Label("SecurityText", 11, Muted) },
                },
                Label("AccountsSummary", 11, Muted),
                AccountSelector(),
            },
        };

        var ramal = new Button { Classes = { "brand" } };
        ramal.Bind(Button.CommandProperty, new Binding("ToggleRamalCommand"));
        ramal.Bind(IsEnabledProperty, new Binding("!RamalActionBusy"));
        ramal.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Label("RamalActionIcon", 13), Label("RamalActionText", 13) } };
        var doNotDisturb = new ToggleButton { Content = "Não Perturbe", Classes = { "identityChip" } };
        doNotDisturb.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDoNotDisturb") { Mode = BindingMode.OneWay });
        doNotDisturb.Bind(Button.CommandProperty, new Binding("ToggleDoNotDisturbCommand"));
        var capture = Action("Capturar *8", "CaptureQueueCallCommand", "identityChip");
        capture.Bind(IsEnabledProperty, new Binding("CanCaptureQueue"));
        ToolTip.SetTip(capture, "Captura uma chamada da fila pela conta ativa");

        var tabs = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var section in new[] { "Teclado", "Contatos", "Recentes" })
            tabs.Children.Add(Action(section, "ShowSectionCommand", "navTab", section, stretch: true));

        return new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                titleRow,
                CardOf(status),
                new WrapPanel { Children = { Spaced(ramal), Spaced(doNotDisturb), Spaced(capture) } },
                tabs,
            },
        };
    }

    private static Control BuildNotificationBar()
    {
        var dismiss = Action("×", "DismissNotificationCommand", "ghost");
        var text = Label("Notification", 12);
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var bar = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#102A3E")),
            BorderBrush = Accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 10, 0, 0),
            Child = new DockPanel { Children = { Docked(dismiss, Dock.Right), text } },
        };
        bar.Bind(IsVisibleProperty, new Binding("NotificationVisible"));
        return bar;
    }

    private static Control BuildCallPanel()
    {
        var incoming = new UniformGrid
        {
            Columns = 3,
            Children =
            {
                Action("Atender", "AnswerAudioCommand", "success", stretch: true),
                Action("Vídeo", "AnswerVideoCommand", "brand", stretch: true),
                Action("Recusar", "DeclineCommand", "danger", stretch: true),
            },
        };
        incoming.Bind(IsVisibleProperty, new Binding("IsIncoming"));

        var controls = new UniformGrid
        {
            Columns = 3,
            Children =
            {
                Toggle("Mudo", "ToggleMuteCommand", "IsMuted"),
                Toggle("Espera", "ToggleHoldCommand", "IsHeld"),
                Toggle("Gravar", "ToggleRecordingCommand", "IsRecording"),
                Toggle("TRANSFERIR", "TransferCallCommand", "IsTransferMode"),
                Toggle("CONF", "StartConferenceCommand", "IsConferenceDialMode"),
                Action("Encerrar", "HangupCommand", "danger", stretch: true),
            },
        };
        controls.Bind(IsVisibleProperty, new Binding("!IsIncoming"));

        var incomingAccount = Label("IncomingAccountText", 11, Muted);
        incomingAccount.Bind(IsVisibleProperty, new Binding("IsIncoming"));

        var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Height = 62, HorizontalAlignment = HorizontalAlignment.Center };
        for (var i = 1; i <= 8; i++)
        {
            var bar = new Border { Width = 9, CornerRadius = new CornerRadius(4), Background = Accent, VerticalAlignment = VerticalAlignment.Bottom };
            bar.Bind(HeightProperty, new Binding("Eq" + i));
            bars.Children.Add(bar);
        }
        var quality = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Label("QualityTitle", 11, Accent, FontWeight.SemiBold),
                bars,
                new WrapPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { Spaced(Label("VoiceLevelText", 10, Muted)), Spaced(Label("LatencyText", 10, Muted)), Spaced(Label("LossText", 10, Muted)), Spaced(Label("QualityText", 10, Accent)) },
                },
            },
        };

        var panel = CardOf(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Label("CallStatusText", 12, Accent, FontWeight.SemiBold),
                Label("RemoteName", 22, null, FontWeight.Bold),
                Label("RemoteNumber", 14, Muted),
                incomingAccount,
                Label("CallDuration", 28, null, FontWeight.Light),
                incoming,
                controls,
                quality,
            },
        });
        panel.Bind(IsVisibleProperty, new Binding("IsInCall"));
        return panel;
    }

    private static Control BuildDialer(TextBox input, IServiceProvider serviceProvider)
    {
        var entry = new DockPanel
        {
            Children =
            {
                Docked(Action("✕", "ClearNumberCommand", "ghost"), Dock.Right),
                Docked(Action("⌫", "BackspaceCommand", "ghost"), Dock.Right),
                input,
            },
        };
        entry.Bind(IsVisibleProperty, new Binding("IsDialEntryVisible"));

        var keypad = new UniformGrid { Columns = 3, Rows = 4 };
        foreach (var digit in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" })
        {
            var key = Action(digit, "AppendDigitCommand", "dialKey", digit, stretch: true);
            key.Height = 58;
            key.FontSize = 22;
            key.Margin = new Thickness(4);
            keypad.Children.Add(key);
        }

        var voice = Action(string.Empty, "StartAudioCallCommand", "audioCall", stretch: true);
        voice.Background = new SolidColorBrush(Color.Parse("#17C89B"));
        voice.Content = new StackPanel { Children = { new TextBlock { Text = "Ligar", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center }, Label("VoiceButtonSubtitle", 9) } };
        var video = Action("Vídeo", "StartVideoCallCommand", "videoCall", stretch: true);
        video.Background = new SolidColorBrush(Color.Parse("#3FD7E7"));
        var calls = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*"),
            Children = { voice, Column(video, 1) },
        };
        calls.Bind(IsVisibleProperty, new Binding("IsDialEntryVisible"));
        calls.Bind(IsEnabledProperty, new Binding("CanStartCall"));

        var quickDial = List("Contacts", MainWindowViewBuilder.BuildQuickDialTemplate, serviceProvider);
        var quickDialPanel = new StackPanel { Spacing = 6, Children = { Label("SmartLineName", 11, Accent), quickDial } };
        quickDialPanel.Bind(IsVisibleProperty, new Binding("HasQuickContacts"));

        var dialer = new StackPanel { Spacing = 10, Children = { entry, keypad, calls, quickDialPanel } };
        dialer.Bind(IsVisibleProperty, new Binding("IsDialerVisible"));
        return dialer;
    }

    private static Control BuildContacts(IServiceProvider serviceProvider)
    {
        var empty = Hint("Nenhum contato rápido. Adicione em Configurações.");
        empty.Bind(IsVisibleProperty, new Binding("!HasQuickContacts"));
        var section = new StackPanel { Children = { List("Contacts", MainWindowViewBuilder.BuildContactCardTemplate, serviceProvider), empty } };
        section.Bind(IsVisibleProperty, new Binding("IsContactsVisible"));
        return section;
    }

    private static Control BuildRecents(IServiceProvider serviceProvider)
    {
        var clear = Action("Limpar histórico", "ClearRecentCallsCommand", "ghost");
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        clear.Bind(IsVisibleProperty, new Binding("HasRecentCalls"));
        var empty = Hint("Nenhuma chamada recente.");
        empty.Bind(IsVisibleProperty, new Binding("!HasRecentCalls"));
        var section = new StackPanel { Spacing = 6, Children = { clear, List("RecentCalls", MainWindowViewBuilder.BuildRecentCallTemplate, serviceProvider), empty } };
        section.Bind(IsVisibleProperty, new Binding("IsRecentsVisible"));
        return section;
    }

    private static Control BuildActivationOverlay()
    {
        var request = Action("Solicitar ramal", "RequestActivationCommand", "brand", stretch: true);
        request.Bind(IsEnabledProperty, new Binding("!ActivationBusy"));
        var waiting = CardOf(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                Hint("Código para o administrador aprovar:"),
                Label("ActivationCode", 34, Accent, FontWeight.Bold),
                Label("ActivationCountdown", 14, Muted),
                Action("Cancelar solicitação", "CancelActivationRequestCommand", "danger", stretch: true),
            },
        });
        waiting.Bind(IsVisibleProperty, new Binding("ActivationWaiting"));
        var message = Label("ActivationMessage", 12, Muted);
        message.TextWrapping = TextWrapping.Wrap;
        var manual = ManualLoginFields("Entrar com conta SIP");
        manual.Bind(IsVisibleProperty, new Binding("ManualLoginVisible"));

        return Overlay("IsActivationOpen", "CloseActivationCommand", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Label("ActivationSubtitle", 20, null, FontWeight.Bold),
                Label("ActivationStageText", 11, Accent, FontWeight.SemiBold),
                Field("Código da empresa", "ActivationCompanyCode"),
                Field("Nome deste computador", "ActivationDeviceName"),
                request,
                waiting,
                message,
                Action("Configuração SIP manual", "ToggleManualLoginCommand", "ghost", stretch: true),
                manual,
            },
        });
    }

    private static Control BuildSettingsOverlay(IServiceProvider serviceProvider)
    {
        var confirm = CardOf(new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Hint("Desligar todos os ramais deste computador? As contas continuam salvas."),
                new UniformGrid
                {
                    Columns = 2,
                    Children =
                    {
                        Action("Confirmar", "ConfirmRamalDisconnectCommand", "danger", stretch: true),
                        Action("Cancelar", "CancelRamalDisconnectCommand", null, stretch: true),
                    },
                },
            },
        });
        confirm.Bind(IsVisibleProperty, new Binding("IsRamalDisconnectConfirmationVisible"));

        var refresh = Action("Atualizar dispositivos", "RefreshAudioDevicesCommand", null, stretch: true);
        refresh.Bind(IsEnabledProperty, new Binding("!AudioDevicesRefreshing"));
        var startWithSystem = Check("Iniciar com o sistema", "StartWithSystem");
        startWithSystem.Bind(ToolTip.TipProperty, new Binding("StartupTooltip"));

        return Overlay("IsSettingsOpen", "CloseSettingsCommand", new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Configurações", FontSize = 20, FontWeight = FontWeight.Bold },
                Heading("Contas SIP"),
                Label("AccountsSummary", 11, Muted),
                AccountSelector(),
                new UniformGrid
                {
                    Columns = 2,
                    Children =
                    {
                        Action("Nova conta", "PrepareNewSipAccountCommand", null, stretch: true),
                        Action("Ativar por código", "OpenActivationCommand", "brand", stretch: true),
                        Action("Esquecer conta", "ForgetAccountCommand", "danger", stretch: true),
                        Action("Desligar ramais", "RequestRamalDisconnectCommand", null, stretch: true),
                    },
                },
                confirm,
                ManualLoginFields("Salvar conta SIP"),
                Heading("Áudio"),
                Combo("Microfone", "InputDevices", "SelectedInput"),
                Combo("Saída de áudio", "OutputDevices", "SelectedOutput"),
                refresh,
                Label("AudioDevicesStatus", 11, Muted),
                Volume("Volume do alto-falante", "SpeakerVolume"),
                Volume("Volume do microfone", "MicrophoneVolume"),
                Check("Tons do teclado", "KeyTonesEnabled"),
                Check("Tom de chamada (ringback)", "RingbackEnabled"),
                Check("Toque de chamada recebida", "IncomingRingtoneEnabled"),
                startWithSystem,
                Action("Testar tom do teclado", "PreviewKeyToneCommand", null, stretch: true),
                Heading("Contatos rápidos"),
                Field("Nome", "QuickContactName"),
                Field("Número", "QuickContactNumber"),
                Field("Departamento", "QuickContactDepartment"),
                Action("Adicionar contato", "AddQuickContactCommand", "success", stretch: true),
                List("Contacts", MainWindowViewBuilder.BuildRemoveRowTemplate, serviceProvider),
                Label("SettingsFooterText", 10, Muted),
                Label("SmartLineName", 10, Muted),
            },
        });
    }

    /// <summary>Server, user, password, name and transport, shared by activation and settings.</summary>
    private static Control ManualLoginFields(string submit)
    {
        var status = Label("ManualLoginStatus", 11, Muted);
        status.TextWrapping = TextWrapping.Wrap;
        var login = Action(submit, "ManualLoginCommand", "success", stretch: true);
        login.Bind(IsEnabledProperty, new Binding("!ActivationBusy"));
        var transport = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        transport.Bind(ItemsControl.ItemsSourceProperty, new Binding("SipTransports"));
        transport.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("ManualTransport") { Mode = BindingMode.TwoWay });
        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Field("Servidor SIP", "ManualServer"),
                Field("Conta SIP (ramal)", "ManualUser"),
                Field("Senha", "ManualPassword", '•'),
                Field("Nome de exibição", "ManualName"),
                new StackPanel { Spacing = 4, Children = { Hint("Transporte"), transport } },
                login,
                status,
            },
        };
    }

    private static ComboBox AccountSelector()
    {
        var selector = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 0),
            PlaceholderText = "Nenhuma conta SIP",
            ItemTemplate = new FuncDataTemplate<SipAccountStatus>((_, _) => new DockPanel
            {
                Children = { Docked(Label("RegistrationText", 11, Accent), Dock.Right), Label("DisplayText", 12) },
            }),
        };
        selector.Bind(ItemsControl.ItemsSourceProperty, new Binding("SipAccounts"));
        selector.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSipAccount") { Mode = BindingMode.TwoWay });
        selector.Bind(IsEnabledProperty, new Binding("CanSwitchAccount"));
        return selector;
    }

    private static Control Overlay(string visible, string close, Control content)
    {
        var closeButton = Action("✕", close, "ghost");
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E6040E18")),
            Child = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#071B2A")),
                BorderBrush = CardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(14),
                Padding = new Thickness(18, 10, 18, 18),
                Child = new DockPanel { Children = { Docked(closeButton, Dock.Top), new ScrollViewer { Content = content } } },
            },
        };
        overlay.Bind(IsVisibleProperty, new Binding(visible));
        return overlay;
    }

    private static ItemsControl List(string items, Func<IServiceProvider, object> template, IServiceProvider serviceProvider)
    {
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)template(serviceProvider)) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        return list;
    }

    private static Control Field(string label, string path, char passwordChar = default)
    {
        var box = new TextBox { PlaceholderText = label, PasswordChar = passwordChar };
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return new StackPanel { Spacing = 4, Children = { Hint(label), box } };
    }

    private static Control Combo(string label, string items, string selected)
    {
        var combo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<AudioEndpoint>((_, _) => Label("Label", 12)),
        };
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(items));
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        return new StackPanel { Spacing = 4, Children = { Hint(label), combo } };
    }

    private static Control Volume(string label, string path)
    {
        var slider = new Slider { Minimum = 0, Maximum = 100 };
        slider.Bind(RangeBase.ValueProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        var value = new TextBlock { FontSize = 11, Foreground = Muted };
        value.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = "{0:0}%" });
        return new StackPanel { Children = { new DockPanel { Children = { Docked(value, Dock.Right), Hint(label) } }, slider } };
    }

    private static CheckBox Check(string label, string path)
    {
        var check = new CheckBox { Content = label };
        check.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return check;
    }

    private static Button Action(string text, string command, string? style, object? parameter = null, bool stretch = false)
    {
        var button = new Button
        {
            Content = text,
            CommandParameter = parameter,
            HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = stretch ? new Thickness(3) : new Thickness(0),
        };
        if (style is not null) button.Classes.Add(style);
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    /// <summary>A call control that shows its state; the command changes it, the view model reports it.</summary>
    private static ToggleButton Toggle(string text, string command, string state)
    {
        var toggle = new ToggleButton { Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(3) };
        toggle.Bind(Button.CommandProperty, new Binding(command));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(state) { Mode = BindingMode.OneWay });
        return toggle;
    }

    private static TextBlock Label(string path, double size, IBrush? foreground = null, FontWeight? weight = null)
    {
        var text = new TextBlock { FontSize = size, FontWeight = weight ?? FontWeight.Normal, TextTrimming = TextTrimming.CharacterEllipsis };
        if (foreground is not null) text.Foreground = foreground;
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock Hint(string text) => new() { Text = text, FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap };

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Accent, Margin = new Thickness(0, 10, 0, 0) };

    private static Border CardOf(Control child) => new()
    {
        Background = Card,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(14),
        Child = child,
    };

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    private static Control Column(Control control, int column)
    {
        Grid.SetColumn(control, column);
        return control;
    }

    private static Control Spaced(Control control)
    {
        control.Margin = new Thickness(0, 0, 8, 6);
        return control;
    }
}
