using Avalonia.Automation;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

/// <summary>
/// Reusable content column layout: metadata fields, file list, text editor, music playback and comments.
/// </summary>
public partial class ContentColumnsView : UserControl
{
    /// <summary>
    /// True where the column stands alone as a card (the project's content tab): its header with the
    /// kind's icon and name shows, and the column takes the content-column style.
    /// </summary>
    public static readonly StyledProperty<bool> CardLayoutProperty =
        AvaloniaProperty.Register<ContentColumnsView, bool>(nameof(CardLayout));

    public bool CardLayout
    {
        get => GetValue(CardLayoutProperty);
        set => SetValue(CardLayoutProperty, value);
    }
}
