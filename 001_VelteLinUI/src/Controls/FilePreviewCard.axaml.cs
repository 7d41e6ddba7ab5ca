using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class FilePreviewCard : UserControl
{
    /// <summary>
    /// Layout and bindings are in the XAML; DataContext is expected to be an ExplorerItemViewModel.
    /// </summary>
    public FilePreviewCard()
    {
        InitializeComponent();
    }
}
