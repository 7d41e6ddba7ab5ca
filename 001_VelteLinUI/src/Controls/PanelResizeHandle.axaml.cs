/*
 * Turns horizontal drags and the Left, Right, Home and End keys into a double Value, which binds
 * two-way by default. Both handlers pass their new value through Change, which clamps it between
 * Minimum and Maximum, then mark the event handled.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace VelteLin.UI.Controls;

public partial class PanelResizeHandle : Thumb
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<PanelResizeHandle, double>(nameof(Value), defaultValue: 0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<PanelResizeHandle, double>(nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<PanelResizeHandle, double>(nameof(Maximum), defaultValue: 1000);

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public PanelResizeHandle()
    {
        InitializeComponent();
        DragDelta += OnDragDelta;
        KeyDown += OnKeyDown;
    }

    private void OnDragDelta(object? sender, VectorEventArgs e)
    {
        // Subtracting the X delta makes a leftward drag grow Value: at 300, a drag of -20 gives
        // 320.
        Change(Value - e.Vector.X);
        e.Handled = true;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Left adds 32 and Right subtracts 32, matching the drag direction.
        var next = e.Key switch
        {
            Key.Left => Value + 32,
            Key.Right => Value - 32,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => Value
        };
        // Other keys stay unhandled.
        if (e.Key is not (Key.Left or Key.Right or Key.Home or Key.End))
        {
            return;
        }

        Change(next);
        e.Handled = true;
    }

    /// <summary>
    /// Math.Max keeps Math.Clamp from throwing when Maximum is below Minimum, and Value then stays
    /// at Minimum. SetCurrentValue leaves an existing binding in place.
    /// </summary>
    private void Change(double value) =>
        SetCurrentValue(ValueProperty, Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum)));
}
