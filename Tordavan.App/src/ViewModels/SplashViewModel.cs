using CommunityToolkit.Mvvm.ComponentModel;

namespace Tordavan.App.ViewModels;

/// <summary>The splash window's status line.</summary>
public sealed partial class SplashViewModel : ObservableObject
{
    [ObservableProperty] private string _status = "";
}
