using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Loads the XAML; without it the page and its Root element stay empty.
        InitializeComponent();
    }
}
