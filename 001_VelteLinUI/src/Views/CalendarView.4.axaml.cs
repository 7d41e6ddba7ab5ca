using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        // Builds the markup tree, including the Root name its bindings use.
        InitializeComponent();
    }
}
