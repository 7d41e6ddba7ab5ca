/*
 * A ContentControl that pairs its content with heading data (title, description, icon, action text
 * and an optional command) for a template to show. The class adds no behaviour; every property is
 * a plain styled property wrapper. PanelCard inherits all five unchanged and differs only by its
 * type.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Material.Icons;

namespace VelteLin.UI.Controls;

public class SectionHeading : ContentControl
{
    public static readonly StyledProperty<string> DescriptionProperty = AvaloniaProperty.Register<SectionHeading, string>(nameof(Description), "");
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<SectionHeading, string>(nameof(Title), "");
    public static readonly StyledProperty<MaterialIconKind> IconProperty = AvaloniaProperty.Register<SectionHeading, MaterialIconKind>(nameof(Icon));
    /// <summary>
    /// ActionText defaults to empty, while Command stays null until set, so a heading can carry no
    /// action at all.
    /// </summary>
    public static readonly StyledProperty<string> ActionTextProperty = AvaloniaProperty.Register<SectionHeading, string>(nameof(ActionText), "");
    /// <summary>
    /// The command is stored only; this class never executes it or checks CanExecute itself.
    /// </summary>
    public static readonly StyledProperty<ICommand?> CommandProperty = AvaloniaProperty.Register<SectionHeading, ICommand?>(nameof(Command));

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public MaterialIconKind Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string ActionText
    {
        get => GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }
}

/// <summary>
/// PanelCard declares no members, so style selectors can target it apart from SectionHeading while
/// it shares the same properties.
/// </summary>
public class PanelCard : SectionHeading;
