using Avalonia.Controls;

namespace VelteLin.UI.Controls;

/// <summary>
/// Full-screen media viewer. This class only provides the visual scaffolding.
/// </summary>
public partial class MediaViewerOverlay : UserControl
{
    public MediaViewerOverlay()
    {
        // Loads the paired AXAML markup; without this call the control shows nothing.
        InitializeComponent();
    }
}
