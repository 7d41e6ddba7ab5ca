/*
 * Avalonia user control backed by XAML, exposing one styled property through which a parent can
 * set or bind a command.
 */
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia;

namespace VelteLin.UI.Controls;

public partial class TaskNotificationRecipients : UserControl
{
    /// <summary>
    /// No default value is registered, so the command stays null until set.
    /// </summary>
    public static readonly StyledProperty<ICommand?> OpenTaskCommandProperty =
        AvaloniaProperty.Register<TaskNotificationRecipients, ICommand?>(nameof(OpenTaskCommand));

    public ICommand? OpenTaskCommand
    {
        get => GetValue(OpenTaskCommandProperty);
        set => SetValue(OpenTaskCommandProperty, value);
    }

    public TaskNotificationRecipients()
    {
        InitializeComponent();
    }
}
