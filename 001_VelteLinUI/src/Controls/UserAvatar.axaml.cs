using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

/// <summary>
/// A round avatar for a DirectoryUserViewModel: the photo once loaded, else the initials on the
/// user's colour; ShowPresenceRing draws the presence colour around it.
/// </summary>
public partial class UserAvatar : UserControl
{
    public static readonly StyledProperty<bool> ShowPresenceRingProperty =
        AvaloniaProperty.Register<UserAvatar, bool>(nameof(ShowPresenceRing));

    public bool ShowPresenceRing
    {
        get => GetValue(ShowPresenceRingProperty);
        set => SetValue(ShowPresenceRingProperty, value);
    }

    public UserAvatar()
    {
        InitializeComponent();
    }
}
