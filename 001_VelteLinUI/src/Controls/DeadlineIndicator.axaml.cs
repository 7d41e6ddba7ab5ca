using Avalonia.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Controls;

public partial class DeadlineIndicator : UserControl
{
    public DeadlineIndicator()
    {
        // Loads the AXAML; colour classes bind to the inherited DataContext by name.
        this.InitializeComponent(true);
    }
}
