/*
 * Code-behind for the inbox view; the constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class InboxView : UserControl
{
    public InboxView()
    {
        InitializeComponent();
    }
}
