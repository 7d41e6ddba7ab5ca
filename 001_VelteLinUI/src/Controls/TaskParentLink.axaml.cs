/*
 * User control that holds a bindable command, stored in an Avalonia styled property, so its markup
 * can bind to it; the constructor loads that markup.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace VelteLin.UI.Controls;

public partial class TaskParentLink : UserControl
{
    /// <summary>
    /// Registered as a styled property so XAML bindings and styles can set the command; it defaults
    /// to null.
    /// </summary>
    public static readonly StyledProperty<ICommand?> OpenParentCommandProperty =
        AvaloniaProperty.Register<TaskParentLink, ICommand?>(nameof(OpenParentCommand));

    public ICommand? OpenParentCommand
    {
        get => GetValue(OpenParentCommandProperty);
        set => SetValue(OpenParentCommandProperty, value);
    }

    public TaskParentLink()
    {
        // Builds the control tree declared in the paired AXAML file.
        InitializeComponent();
    }
}
