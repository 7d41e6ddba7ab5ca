using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace VelteLin.UI.Services;

/// <summary>
/// Attached flag: when set, pointing at the control opens its attached flyout
/// (<see cref="FlyoutBase.AttachedFlyoutProperty"/>); the flyout's show mode decides when it closes.
/// </summary>
public static class HoverFlyout
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(HoverFlyout));

    static HoverFlyout()
    {
        EnabledProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            control.PointerEntered -= OnPointerEntered;
            if (e.NewValue is true) control.PointerEntered += OnPointerEntered;
        });
    }

    public static bool GetEnabled(Control control) => control.GetValue(EnabledProperty);

    public static void SetEnabled(Control control, bool value) => control.SetValue(EnabledProperty, value);

    private static void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Control control && FlyoutBase.GetAttachedFlyout(control) is not null)
            FlyoutBase.ShowAttachedFlyout(control);
    }
}
