/*
 * Defines a user control with two boolean styled properties, Compact and ShowProgress, stored in
 * Avalonia's property system so that bindings and styles can set them.
 */
using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class ProgressStatusBadge : UserControl
{
    /// <summary>
    /// No default is given at registration, so both properties start as false.
    /// </summary>
    public static readonly StyledProperty<bool> CompactProperty =
        AvaloniaProperty.Register<ProgressStatusBadge, bool>(nameof(Compact));

    public static readonly StyledProperty<bool> ShowProgressProperty =
        AvaloniaProperty.Register<ProgressStatusBadge, bool>(nameof(ShowProgress));

    public bool Compact
    {
        get => GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public bool ShowProgress
    {
        get => GetValue(ShowProgressProperty);
        set => SetValue(ShowProgressProperty, value);
    }

    public ProgressStatusBadge()
    {
        // Loads the control's XAML layout.
        InitializeComponent();
    }
}
