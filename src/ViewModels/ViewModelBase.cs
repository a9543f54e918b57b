using CommunityToolkit.Mvvm.ComponentModel;

namespace PrireTra.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
