using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

/// <summary>
/// Placeholder overlay for folder sync setup
/// (remote folder ↔ local path, manifest diff, pull/push, conflict resolution).
/// </summary>
public partial class SyncSetupOverlay : UserControl
{
    /// <summary>
    /// Visibility and content come from bindings on SyncSetupOverlayViewModel, so the host must
    /// supply that DataContext (the page's SyncSetup).
    /// </summary>
    public SyncSetupOverlay()
    {
        // Loads the AXAML tree; the bindings resolve only after this call.
        InitializeComponent();
    }
}
