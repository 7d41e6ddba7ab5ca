/*
 * Avalonia page view whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views.Pages;

public partial class MeetingsView : UserControl
{
    public MeetingsView()
    {
        InitializeComponent();
    }
}
