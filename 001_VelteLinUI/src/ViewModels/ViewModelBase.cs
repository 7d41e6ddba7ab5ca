using CommunityToolkit.Mvvm.ComponentModel;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// ViewModel base — CommunityToolkit.Mvvm ObservableObject.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
