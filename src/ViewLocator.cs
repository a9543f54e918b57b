using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PrireTra.Desktop.ViewModels;

namespace PrireTra.Desktop;

/// <summary>
/// Builds the view of a view model by name: PrireTra.Desktop.ViewModels.XViewModel gives
/// PrireTra.Desktop.Views.XView.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null) return null;
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Não encontrado: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
