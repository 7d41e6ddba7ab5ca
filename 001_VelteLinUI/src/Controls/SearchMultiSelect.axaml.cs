/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class SearchMultiSelect : UserControl
{
    public SearchMultiSelect()
    {
        InitializeComponent();
    }
}
