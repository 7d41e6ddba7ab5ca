/*
 * Loads the department settings control's XAML layout, then uses the given view model, possibly
 * null, as its data context.
 */
using Avalonia.Controls;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DepartmentSettingsView : UserControl
{
    public DepartmentSettingsView(DepartmentSettingsViewModel? viewModel)
    {
        InitializeComponent();

        DataContext = viewModel;
    }
}
