/*
 * Shows a content state as an icon and a label. The State string picks the icon, the label text
 * and a style class, and ShowLabel only hides the text. A change to either property reruns
 * UpdateStatus. An unknown state shows the clock icon and "Bekliyor" but sets none of the three
 * classes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace VelteLin.UI.Controls;

public class ContentStatusIndicator : StackPanel {

    public static readonly StyledProperty<string> StateProperty =
        AvaloniaProperty.Register<ContentStatusIndicator, string>(nameof(State), "pending");

    public static readonly StyledProperty<bool> ShowLabelProperty =
        AvaloniaProperty.Register<ContentStatusIndicator, bool>(nameof(ShowLabel), true);

    private readonly MaterialIcon _icon;
    private readonly TextBlock _label;

    public string State {
        get => GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }
    public bool ShowLabel {
        get => GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }

    public ContentStatusIndicator() {
        _icon = new MaterialIcon();
        _label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_icon);
        Children.Add(_label);

        // Default values raise no property change, so without this call the default "pending"
        // state would never be drawn.
        UpdateStatus();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);

        if (change.Property == StateProperty || change.Property == ShowLabelProperty) {
            UpdateStatus();
        }
    }

    private void UpdateStatus() {
        // Makes a call before both parts exist a no-op.
        if (_icon is null || _label is null) return;

        // A known state turns on exactly one class and clears the other two.
        Classes.Set("approved", State == "approved");
        Classes.Set("pending", State == "pending");
        Classes.Set("draft", State == "draft");

        _icon.Kind = State switch {
            "approved" => MaterialIconKind.CheckCircle,
            "draft" => MaterialIconKind.FileDocumentOutline,
            _ => MaterialIconKind.ClockOutline
        };

        _label.Text = State switch {
            "approved" => "Onaylı",
            "draft" => "Taslak",
            _ => "Bekliyor"
        };

        _label.IsVisible = ShowLabel;

        // The tooltip and automation name are set even when the label is hidden, so an icon-only
        // indicator still carries its state text.
        ToolTip.SetTip(this, _label.Text);
        AutomationProperties.SetName(this, _label.Text);
    }
}
