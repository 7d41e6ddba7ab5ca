/*
 * Avalonia user control that loads its layout through InitializeComponent and exposes two styled
 * properties, a back command and its label, so a containing view can bind or style them.
 */
using Avalonia.Controls;
using System.Windows.Input;
using Avalonia;

namespace VelteLin.UI.Controls;

public partial class ProductionDetailTable : UserControl
{
    public static readonly StyledProperty<ICommand?> BackCommandProperty =
        AvaloniaProperty.Register<ProductionDetailTable, ICommand?>(nameof(BackCommand));

    /// <summary>
    /// Used as the label whenever no local value, style or binding supplies one.
    /// </summary>
    public static readonly StyledProperty<string> BackLabelProperty =
        AvaloniaProperty.Register<ProductionDetailTable, string>(nameof(BackLabel),
            defaultValue: "← Üretim Genel Bakışı");

    public ProductionDetailTable()
    {
        InitializeComponent();
    }

    public ICommand? BackCommand
    {
        // Reads and writes go through the styled property system, so bindings and styles stay in
        // effect.
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public string BackLabel
    {
        get => GetValue(BackLabelProperty);
        set => SetValue(BackLabelProperty, value);
    }
}
