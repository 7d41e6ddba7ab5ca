/*
 * A user control whose two boolean styled properties, both true by default, let a host hide its
 * type picker or priority settings.
 */
using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class VideoTaskSettings : UserControl
{
    /// <summary>
    /// Registering with the default of true keeps the type picker shown unless a host sets it to
    /// false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowTypePickerProperty =
        AvaloniaProperty.Register<VideoTaskSettings, bool>(nameof(ShowTypePicker), true);

    public static readonly StyledProperty<bool> ShowPriorityProperty =
        AvaloniaProperty.Register<VideoTaskSettings, bool>(nameof(ShowPriority), true);

    public bool ShowTypePicker
    {
        get => GetValue(ShowTypePickerProperty);
        set => SetValue(ShowTypePickerProperty, value);
    }

    public bool ShowPriority
    {
        get => GetValue(ShowPriorityProperty);
        set => SetValue(ShowPriorityProperty, value);
    }

    public VideoTaskSettings()
    {
        // Loads the control's XAML content.
        InitializeComponent();
    }
}
