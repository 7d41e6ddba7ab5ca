/*
 * User control exposing a styled metadata orientation that flips to vertical below 480 units of
 * width and to horizontal otherwise.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace VelteLin.UI.Controls;

public partial class ProfileTaskList : UserControl
{
    public static readonly StyledProperty<Orientation> MetadataOrientationProperty =
        AvaloniaProperty.Register<ProfileTaskList, Orientation>(nameof(MetadataOrientation), Orientation.Horizontal);

    public Orientation MetadataOrientation
    {
        get => GetValue(MetadataOrientationProperty);
        set => SetValue(MetadataOrientationProperty, value);
    }

    public ProfileTaskList()
    {
        InitializeComponent();
        // Runs on each resize, so width 479 gives Vertical and 480 gives Horizontal, and any value
        // set from outside is overwritten.
        SizeChanged += (_, _) =>
            MetadataOrientation = Bounds.Width < 480 ? Orientation.Vertical : Orientation.Horizontal;
    }
}
