/*
 * Avalonia user control whose constructor only loads its companion XAML layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class ShareLinkView : UserControl
{
    public ShareLinkView()
    {
        InitializeComponent();
    }
}
