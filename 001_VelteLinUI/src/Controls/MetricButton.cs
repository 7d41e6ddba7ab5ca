/*
 * A Button that carries five styled properties (hint, display text, label, integer value and icon)
 * for its style or template to bind to. It adds no drawing or logic of its own: each CLR property
 * only reads or writes its registered Avalonia property, so setting either form has the same
 * effect.
 */
using Avalonia;
using Avalonia.Controls;
using Material.Icons;

namespace VelteLin.UI.Controls;

/// <summary>
/// Modern metrik kartı — üstte sayı, altta kısa etiket ve hint.
/// </summary>
public class MetricButton : Button
{
    /// <summary>
    /// The string properties default to an empty string rather than null.
    /// </summary>
    public static readonly StyledProperty<string> HintProperty = AvaloniaProperty.Register<MetricButton, string>(nameof(Hint), "");
    public static readonly StyledProperty<string> DisplayValueProperty = AvaloniaProperty.Register<MetricButton, string>(nameof(DisplayValue), "");
    public static readonly StyledProperty<string> LabelProperty = AvaloniaProperty.Register<MetricButton, string>(nameof(Label), "");
    /// <summary>
    /// Value and DisplayValue are independent; nothing here keeps the display text in step with the
    /// number.
    /// </summary>
    public static readonly StyledProperty<int> ValueProperty = AvaloniaProperty.Register<MetricButton, int>(nameof(Value));
    /// <summary>
    /// With no default given, Icon starts at the enum's zero member.
    /// </summary>
    public static readonly StyledProperty<MaterialIconKind> IconProperty = AvaloniaProperty.Register<MetricButton, MaterialIconKind>(nameof(Icon));

    public string Hint
    {
        get => GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public string DisplayValue
    {
        get => GetValue(DisplayValueProperty);
        set => SetValue(DisplayValueProperty, value);
    }

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public int Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public MaterialIconKind Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
