/*
 * Code-behind for a user control whose constructor only loads its markup layout.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;

public partial class UploadNamingPanel : UserControl
{
    public UploadNamingPanel()
    {
        // Builds the child controls from markup, so they exist only after this call.
        InitializeComponent();
    }
}
