/*
 * Code-behind for the register view; the constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class RegisterView : UserControl
{
    public RegisterView()
    {
        InitializeComponent();
    }
}
