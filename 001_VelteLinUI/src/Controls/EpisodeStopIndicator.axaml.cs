/*
 * Defines a user control that loads its markup when constructed and exposes a bindable boolean,
 * ShowStatus, which defaults to false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;

public partial class EpisodeStopIndicator : UserControl
{
    public static readonly StyledProperty<bool> ShowStatusProperty =
        AvaloniaProperty.Register<EpisodeStopIndicator, bool>(nameof(ShowStatus));

    public bool ShowStatus
    {
        // Reads from the styled property store, so values set by bindings or styles show up here
        // too.
        get => GetValue(ShowStatusProperty);
        set => SetValue(ShowStatusProperty, value);
    }

    public EpisodeStopIndicator()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
        => AvaloniaXamlLoader.Load(this);
}
