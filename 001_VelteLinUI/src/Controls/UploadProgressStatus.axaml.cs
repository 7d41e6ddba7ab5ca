/*
 * An Avalonia user control for upload status that holds four styled properties (label text, detail
 * text, a progress value and an indeterminate flag), each wrapped by a CLR property that reads and
 * writes through GetValue and SetValue.
 */
using Avalonia;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class UploadProgressStatus : UserControl
{
    /// <summary>
    /// Label and Detail default to an empty string rather than null.
    /// </summary>
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<UploadProgressStatus, string>(nameof(Label), string.Empty);

    public static readonly StyledProperty<string> DetailProperty =
        AvaloniaProperty.Register<UploadProgressStatus, string>(nameof(Detail), string.Empty);

    /// <summary>
    /// Progress defaults to 0.0 and IsIndeterminate to false, and no range is enforced here.
    /// </summary>
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<UploadProgressStatus, double>(nameof(Progress));

    public static readonly StyledProperty<bool> IsIndeterminateProperty =
        AvaloniaProperty.Register<UploadProgressStatus, bool>(nameof(IsIndeterminate));

    public string Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public bool IsIndeterminate
    {
        get => GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public UploadProgressStatus()
    {
        // Builds the content declared in the control's paired markup.
        InitializeComponent();
    }
}
