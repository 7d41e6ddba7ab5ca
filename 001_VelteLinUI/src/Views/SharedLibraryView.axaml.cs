using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class SharedLibraryView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SharedLibraryView"/> class.
    /// </summary>
    public SharedLibraryView()
    {
        // Passing true to InitializeComponent also loads the XAML content, so the control is built
        // before it is shown.
        InitializeComponent(true);
    }
}
