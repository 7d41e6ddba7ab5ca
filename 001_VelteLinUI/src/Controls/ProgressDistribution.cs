using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

/// <summary>
/// A distribution bar: each segment takes its share of the width, painted with the brush its
/// resource key names.
/// </summary>
public sealed class ProgressDistribution : Control
{
    public static readonly StyledProperty<IReadOnlyList<ProgressSegment>?> ItemsProperty =
        AvaloniaProperty.Register<ProgressDistribution, IReadOnlyList<ProgressSegment>?>(nameof(Items));

    static ProgressDistribution() => AffectsRender<ProgressDistribution>(ItemsProperty);

    public ProgressDistribution() => Height = 10;

    public IReadOnlyList<ProgressSegment>? Items
    {
        get => GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var total = Items?.Sum(s => s.Value) ?? 0;
        if (total <= 0) return;
        var left = 0d;
        foreach (var segment in Items!)
        {
            var width = Bounds.Width * segment.Value / total;
            var brush = this.TryFindResource(segment.BrushKey, ActualThemeVariant, out var found) && found is IBrush b ? b : Brushes.Gray;
            context.FillRectangle(brush, new Rect(left, 0, width, Bounds.Height));
            left += width;
        }
    }
}
