using Avalonia.Controls;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    /// <summary>
    /// Parameterless constructor lets the XAML loader and designer create the view without a view
    /// model.
    /// </summary>
    public DepartmentSettingsView() : this(null)
    {
    }

    public DepartmentSettingsView(DepartmentSettingsViewModel? viewModel)
    {
        InitializeComponent();

        // A null view model leaves DataContext empty, so every binding stays unset.
        DataContext = viewModel;
    }
}
