/*
 * Code-behind for the login view; the constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
