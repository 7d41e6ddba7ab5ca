using Avalonia.Controls;
using VelteLin.UI.ViewModels.Components;

namespace VelteLin.UI.Controls;

/// <summary>
/// Folder browser for a FolderPickerViewModel: the path, a button to go up, and the folders of the
/// current level; clicking a folder opens and selects it. The top level loads when the view model
/// arrives.
/// </summary>
public partial class FolderPicker : UserControl
{
    public FolderPicker()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => (DataContext as FolderPickerViewModel)?.LoadCommand.Execute(null);
    }
}
