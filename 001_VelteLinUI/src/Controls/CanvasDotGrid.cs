/*
 * Draws a background field of dots that follows the board's zoom and pan. Changing any of the four
 * styled properties triggers a re-render. Render scales the base spacing by Zoom and doubles it
 * until it is at least MinScreenStep. It then fills Bounds row by row, starting from a phase
 * computed from Origin minus Offset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelteLin.UI.Controls;

public sealed class CanvasDotGrid : Control
{
    public static readonly StyledProperty<double> ZoomProperty =
        AvaloniaProperty.Register<CanvasDotGrid, double>(nameof(Zoom), 1);

    public static readonly StyledProperty<Vector> OffsetProperty =
        AvaloniaProperty.Register<CanvasDotGrid, Vector>(nameof(Offset));

    public static readonly StyledProperty<Vector> OriginProperty =
        AvaloniaProperty.Register<CanvasDotGrid, Vector>(nameof(Origin));

    public static readonly StyledProperty<IBrush?> DotBrushProperty =
        AvaloniaProperty.Register<CanvasDotGrid, IBrush?>(nameof(DotBrush));

    public double Zoom
    {
        get => GetValue(ZoomProperty);
        set => SetValue(ZoomProperty, value);
    }

    public Vector Offset
    {
        get => GetValue(OffsetProperty);
        set => SetValue(OffsetProperty, value);
    }

    public Vector Origin
    {
        get => GetValue(OriginProperty);
        set => SetValue(OriginProperty, value);
    }

    public IBrush? DotBrush
    {
        get => GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    private const double BoardStep = 24;
    // Subdivide while the screen-space gap is below this, keeping spacing between dots readable.
    private const double MinScreenStep = 14;
    private const double DotRadius = 1.1;

    static CanvasDotGrid()
    {
        AffectsRender<CanvasDotGrid>(ZoomProperty, OffsetProperty, OriginProperty, DotBrushProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Zoom at or below zero must stop here, since a zero or negative step never reaches
        // MinScreenStep and the doubling loop would never end.
        if (DotBrush is not { } brush || Zoom <= 0) return;

        // For example, Zoom 0.25 gives a step of 6, which doubles to 12 and then to 24 screen
        // units.
        var step = BoardStep * Zoom;
        while (step < MinScreenStep) step *= 2;

        // With Origin.X minus Offset.X equal to -30 and a step of 24, the C# remainder is -6,
        // which shifts to 18, so the first column is at -6. Starting just off the edge keeps
        // partly visible edge dots drawn.
        var startX = FirstDot(Origin.X - Offset.X, step);
        var startY = FirstDot(Origin.Y - Offset.Y, step);
        for (var y = startY; y < Bounds.Height; y += step)
        for (var x = startX; x < Bounds.Width; x += step)
            context.DrawEllipse(brush, null, new Point(x, y), DotRadius, DotRadius);
    }

    // Largest coordinate that is < 0 and congruent to origin mod step, so dots stay anchored
    // to the same world points as the board is panned.
    private static double FirstDot(double origin, double step)
        => (origin % step + step) % step - step;
}
