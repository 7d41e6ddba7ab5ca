/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class CalendarView : UserControl
{
    public CalendarView()
    {
        // Must run first, since it creates the controls declared in the markup.
        InitializeComponent();
    }
}
