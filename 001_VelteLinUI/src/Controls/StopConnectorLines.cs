/*
 * Draws small arrow connectors between indicator dots that live inside another control. On each
 * render it walks Target's visual descendants in tree order, picks the Borders named
 * "IndicatorDot", maps each into its own coordinates and joins each dot to the next one on the
 * same row. It redraws when Stroke or Target changes and after every layout pass, since the dots
 * can move without either property changing.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Media;
using System.Linq;

namespace VelteLin.UI.Controls;

public sealed class StopConnectorLines : Control
{
    public static readonly StyledProperty<IBrush?> StrokeProperty = AvaloniaProperty.Register<StopConnectorLines, IBrush?>(nameof(Stroke));
    public static readonly StyledProperty<Control?> TargetProperty = AvaloniaProperty.Register<StopConnectorLines, Control?>(nameof(Target));

    public IBrush? Stroke { get => GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public Control? Target { get => GetValue(TargetProperty); set => SetValue(TargetProperty, value); }

    static StopConnectorLines()
    {
        AffectsRender<StopConnectorLines>(StrokeProperty, TargetProperty);
    }

    public StopConnectorLines()
    {
        LayoutUpdated += (_, _) => InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // With no brush or no target there is nothing to draw.
        if (Stroke is null || Target is null) return;
        var pen = new Pen(Stroke, 2, lineJoin: PenLineJoin.Round);
        Rect? previous = null;

        foreach (var dot in Target.GetVisualDescendants().OfType<Border>().Where(b => b.Name == "IndicatorDot"))
        {
            // TranslatePoint gives null when the dot shares no visual root with this control; such
            // a dot is skipped without replacing previous.
            var point = dot.TranslatePoint(default, this);
            if (point is null) continue;
            var current = new Rect(point.Value, dot.Bounds.Size);
            if (previous is { } prior)
            {
                // Dots join only if their centres are within 1 px vertically and the new one
                // starts strictly right of the last. A dot on a new row still becomes previous, so
                // no line crosses rows.
                if (Math.Abs(prior.Center.Y - current.Center.Y) < 1 && current.Left > prior.Right)
                {
                    var start = new Point(prior.Right, prior.Center.Y);
                    var end = new Point(current.Left, current.Center.Y);
                    context.DrawLine(pen, start, end);
                    // The arrow tip sits 3 px right of the gap's midpoint.
                    var mid = new Point((start.X + end.X) / 2 + 3, end.Y);
                    // The arm length is a third of the gap, capped at 4: a 9 px gap gives 3, a 30
                    // px gap gives 4.
                    var h = Math.Min(4, (end.X - start.X) / 3);
                    // Each arm runs from h back and h up or down to the tip, forming a ">" that
                    // points right.
                    context.DrawLine(pen, new Point(mid.X - h, mid.Y - h), mid);
                    context.DrawLine(pen, new Point(mid.X - h, mid.Y + h), mid);
                }
            }
            previous = current;
        }
    }
}
