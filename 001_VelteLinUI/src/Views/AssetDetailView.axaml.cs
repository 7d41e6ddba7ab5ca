using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class AssetDetailView : UserControl
{
    /// <summary>
    /// Layout and child controls come from the paired markup file.
    /// </summary>
    public AssetDetailView()
    {
        // Must run first; named controls stay null until it loads the markup.
        InitializeComponent();
    }
}
