/*
 * Avalonia user control that restyles itself when its width is narrow.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class EpisodeContentView : UserControl
{
    public EpisodeContentView()
    {
        InitializeComponent();
        // Runs on every resize: width 539 sets the "narrow" class, while 540 or more clears it.
        SizeChanged += (_, _) => Classes.Set("narrow", Bounds.Width < 540);
    }
}
