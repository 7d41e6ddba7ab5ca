using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;

/// <summary>
/// Code-behind only loads XAML; all data comes from bound DirectoryUserViewModel.
/// </summary>
public partial class UserHoverCard : UserControl
{
    public UserHoverCard()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
