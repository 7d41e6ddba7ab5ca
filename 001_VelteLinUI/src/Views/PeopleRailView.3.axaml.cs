using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class PeopleRailView : UserControl
{
    /// <summary>
    /// Loads the XAML; the button's command binding expects a PeopleRailViewModel DataContext.
    /// </summary>
    public PeopleRailView() => InitializeComponent();
}
