using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace VelteLin.UI.Controls;

/// <summary>
/// Content host with heading, optional eyebrow and description, footer slot and close command; the
/// template decides how each is shown.
/// </summary>
public sealed class DialogFrame : ContentControl
{
    public static readonly StyledProperty<string> HeadingProperty = AvaloniaProperty.Register<DialogFrame, string>(nameof(Heading), "");
    public static readonly StyledProperty<ICommand?> CloseCommandProperty = AvaloniaProperty.Register<DialogFrame, ICommand?>(nameof(CloseCommand));
    /// <summary>
    /// Defaults to 620 pixels wide unless a dialog overrides it.
    /// </summary>
    public static readonly StyledProperty<double> DialogWidthProperty = AvaloniaProperty.Register<DialogFrame, double>(nameof(DialogWidth), 620);
    public static readonly StyledProperty<string> EyebrowProperty = AvaloniaProperty.Register<DialogFrame, string>(nameof(Eyebrow), "");
    public static readonly StyledProperty<string> DescriptionProperty = AvaloniaProperty.Register<DialogFrame, string>(nameof(Description), "");
    /// <summary>
    /// Footer is an arbitrary object, so buttons or any view can be placed there.
    /// </summary>
    public static readonly StyledProperty<object?> FooterProperty = AvaloniaProperty.Register<DialogFrame, object?>(nameof(Footer));
    /// <summary>
    /// Uniform 24 pixel padding around the body by default.
    /// </summary>
    public static readonly StyledProperty<Thickness> BodyPaddingProperty = AvaloniaProperty.Register<DialogFrame, Thickness>(nameof(BodyPadding), new Thickness(24));
    /// <summary>
    /// Auto shows the scroll bar only when content exceeds the available height.
    /// </summary>
    public static readonly StyledProperty<ScrollBarVisibility> ContentScrollBarVisibilityProperty = AvaloniaProperty.Register<DialogFrame, ScrollBarVisibility>(nameof(ContentScrollBarVisibility), ScrollBarVisibility.Auto);

    public string Eyebrow
    {
        get => GetValue(EyebrowProperty);
        set => SetValue(EyebrowProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public Thickness BodyPadding
    {
        get => GetValue(BodyPaddingProperty);
        set => SetValue(BodyPaddingProperty, value);
    }

    public ScrollBarVisibility ContentScrollBarVisibility
    {
        get => GetValue(ContentScrollBarVisibilityProperty);
        set => SetValue(ContentScrollBarVisibilityProperty, value);
    }

    public double DialogWidth
    {
        get => GetValue(DialogWidthProperty);
        set => SetValue(DialogWidthProperty, value);
    }

    public string Heading
    {
        get => GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }
}
