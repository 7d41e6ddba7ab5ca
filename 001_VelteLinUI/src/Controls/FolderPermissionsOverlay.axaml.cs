using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;

/// <summary>
/// Code-behind only loads XAML; bindings compile against FolderPermissionsOverlayViewModel.
/// </summary>
public class FolderPermissionsOverlay : UserControl
{
    public FolderPermissionsOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
