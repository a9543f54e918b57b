/*
 * Loads the application's XAML, then under a classic desktop lifetime creates one MainViewModel,
 * binds it to a new MainWindow and disposes it when that lifetime exits.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PrireTra.Desktop.Views;
using PrireTra.Desktop.ViewModels;

namespace PrireTra.Desktop;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime no window or view model is created, but the base call still
        // runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainViewModel();
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };

            desktop.Exit += (_, _) => viewModel.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
