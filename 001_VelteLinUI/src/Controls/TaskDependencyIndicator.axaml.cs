/*
 * Avalonia user control backed by XAML, adding one styled string property, Description, whose
 * default is an empty string rather than null.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace VelteLin.UI.Controls;
public partial class TaskDependencyIndicator : UserControl
{
    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<TaskDependencyIndicator, string>(nameof(Description), "");

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
    public TaskDependencyIndicator()
    {
        // Loads the paired XAML markup for this control.
        InitializeComponent();
    }
}
