using CommunityToolkit.Mvvm.ComponentModel;

namespace Tordavan.App.ViewModels;

/// <summary>Base of the window view models: change notification through the toolkit.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
