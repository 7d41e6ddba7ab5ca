/*
 * An Avalonia user control with one bindable ShowStatus flag, stored as a styled property so
 * styles and bindings can set it.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class EpisodeStopTrack : UserControl
{
	public static readonly Avalonia.StyledProperty<bool> ShowStatusProperty =
		Avalonia.AvaloniaProperty.Register<EpisodeStopTrack, bool>(nameof(ShowStatus));

	public bool ShowStatus
	{
		get => GetValue(ShowStatusProperty);
		set => SetValue(ShowStatusProperty, value);
	}

	public EpisodeStopTrack()
	{
		// Loads the paired XAML markup, so it must run before any child controls are accessed.
		InitializeComponent(true);
	}
}
