/*
 * Creates the column control and loads its AXAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

public partial class ContentColumnsView : UserControl
{
    public ContentColumnsView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
