using Avalonia.Controls;

namespace VelteLin.UI.Views;

/// <summary>
/// Shows the version history of a stored file.
/// </summary>
public partial class FileVersionHistoryView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FileVersionHistoryView"/> class.
    /// </summary>
    public FileVersionHistoryView()
    {
        // Loads the compiled XAML; the Restore buttons bind through the root element named Root to
        // reach the page view model.
        InitializeComponent();
    }
}
