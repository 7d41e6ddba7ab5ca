/*
 * A reusable Avalonia user control for one metric entry, exposing its icon, label, value, hint and
 * divider thickness as styled properties so markup can set, style or bind each one.
 */
using Avalonia;
using Avalonia.Controls;
using Material.Icons;

namespace VelteLin.UI.Controls;

public partial class ProfileMetric : UserControl
{
    /// <summary>
    /// An empty-string default means an unset label reads as "" rather than null; Value and Hint
    /// follow the same rule.
    /// </summary>
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<ProfileMetric, string>(nameof(Label), "");

    public static readonly StyledProperty<string> ValueProperty =
        AvaloniaProperty.Register<ProfileMetric, string>(nameof(Value), "");

    public static readonly StyledProperty<string> HintProperty =
        AvaloniaProperty.Register<ProfileMetric, string>(nameof(Hint), "");

    /// <summary>
    /// Without an explicit icon, the Label icon kind is used.
    /// </summary>
    public static readonly StyledProperty<MaterialIconKind> IconProperty =
        AvaloniaProperty.Register<ProfileMetric, MaterialIconKind>(nameof(Icon), MaterialIconKind.Label);

    /// <summary>
    /// Thickness takes left, top, right, bottom, so the default is 1 on the right edge only.
    /// </summary>
    public static readonly StyledProperty<Thickness> DividerThicknessProperty =
        AvaloniaProperty.Register<ProfileMetric, Thickness>(
            nameof(DividerThickness),
            new Thickness(0, 0, 1, 0));

    public ProfileMetric()
    {
        // Loads the XAML paired with this partial class.
        InitializeComponent();
    }

    /// <summary>
    /// These wrappers only read and write the styled-property store.
    /// </summary>
    public MaterialIconKind Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public Thickness DividerThickness { get => GetValue(DividerThicknessProperty); set => SetValue(DividerThicknessProperty, value); }
    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Hint { get => GetValue(HintProperty); set => SetValue(HintProperty, value); }
}
