/*
 * Lets the user pick a zoom factor from 0.5 to 2.0: buttons step it by 0.1 or reset it to 1.0, and
 * each change refreshes the percentage label and disables a step button at its limit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelteLin.UI.Controls;

public partial class ZoomControls : UserControl
{
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<ZoomControls, double>(
            nameof(Zoom),
            defaultValue: 1.0,
            coerce: static (_, value) => double.IsFinite(value) ? Math.Clamp(value, 0.5, 2.0) : 1.0);

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public ZoomControls()
    {
        InitializeComponent();

        PropertyChanged += (_, e) =>
        {
            if (e.Property == ZoomProperty)
            {
                UpdateButtons();
            }
        };

        UpdateButtons();
    }

    private void UpdateButtons()
    {
        Reset.Content = $"%{Zoom * 100:0}";
        ZoomOut.IsEnabled = Zoom > 0.5;
        ZoomIn.IsEnabled = Zoom < 2.0;
    }

    private void OnZoomOut(object? sender, RoutedEventArgs e)
    {
        // Rounding stops 0.1 steps from drifting, so 0.6 goes to exactly 0.5 and disables
        // zoom-out.
        SetCurrentValue(ZoomProperty, Math.Round(Zoom - 0.1, 2));
    }

    private void OnZoomIn(object? sender, RoutedEventArgs e)
    {
        SetCurrentValue(ZoomProperty, Math.Round(Zoom + 0.1, 2));
    }

    private void OnReset(object? sender, RoutedEventArgs e)
    {
        SetCurrentValue(ZoomProperty, 1.0);
    }
}
