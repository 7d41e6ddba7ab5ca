/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class FolderPermissionsOverlay : UserControl
{
    public FolderPermissionsOverlay()
    {
        InitializeComponent();
    }
}
