/*
 * Avalonia user control whose content is built from its paired XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class TaskDeliverySettings : UserControl
{
    public TaskDeliverySettings()
    {
        // Loads the XAML; the control's content stays empty without this call.
        InitializeComponent();
    }
}
