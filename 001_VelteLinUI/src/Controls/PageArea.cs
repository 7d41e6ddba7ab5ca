using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace VelteLin.UI.Controls;

/// <summary>
/// Attached marker flagging a panel as the host of one area of a page.
/// </summary>
public static class PageArea
{
    /// <summary>
    /// It is registered on Panel, so only panels can be marked as hosts.
    /// </summary>
    public static readonly AttachedProperty<bool> IsHostProperty =
        AvaloniaProperty.RegisterAttached<Panel, bool>("IsHost", typeof(PageArea));

    public static bool GetIsHost(Panel panel) => panel.GetValue(IsHostProperty);
    public static void SetIsHost(Panel panel, bool value) => panel.SetValue(IsHostProperty, value);

    /// <summary>Nearest enclosing host to <paramref name="visual"/>, or null.</summary>
    public static Panel? Find(Visual visual) =>
        visual.GetVisualAncestors().OfType<Panel>().FirstOrDefault(GetIsHost);
}
