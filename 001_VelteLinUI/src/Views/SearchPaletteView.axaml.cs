/*
 * Avalonia user control whose constructor only loads the layout defined in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Input;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class SearchPaletteView : UserControl
{
    public SearchPaletteView()
    {
        InitializeComponent();
    }
}
