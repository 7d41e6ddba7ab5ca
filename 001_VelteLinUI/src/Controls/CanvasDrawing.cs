/*
 * Renders a SceneNote stroke as a polyline, with an extra arrowhead path when Kind is "arrow", and
 * tests whether a line segment comes within a radius of that ink. Render and HitsInk both get
 * their geometry from InkPaths, so drawing and hit-testing use identical scaled points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using VelteLin.Core.Models;

namespace VelteLin.UI.Controls;

public sealed class CanvasDrawing : Control
{
    public static readonly StyledProperty<SceneNote?> DrawingProperty =
        AvaloniaProperty.Register<CanvasDrawing, SceneNote?>(nameof(Drawing));

    public SceneNote? Drawing
    {
        get => GetValue(DrawingProperty);
        set => SetValue(DrawingProperty, value);
    }

    static CanvasDrawing()
    {
        AffectsRender<CanvasDrawing>(DrawingProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // An unparseable Color string skips drawing entirely.
        if (Drawing is not { Points.Count: > 0 } drawing || !Color.TryParse(drawing.Color, out var color)) return;

        var pen = new Pen(new SolidColorBrush(color), drawing.StrokeWidth,
            lineCap: drawing.Tip == "square" ? PenLineCap.Square : PenLineCap.Round,
            lineJoin: PenLineJoin.Round);
        // InkPaths drops points that do not have exactly two numbers, so this can be empty even
        // when Points is not.
        var paths = InkPaths(drawing, Bounds.Size).ToArray();
        if (paths.Length == 0) return;

        var first = paths[0];

        var geometry = new StreamGeometry();
        using (var geo = geometry.Open())
        {
            foreach (var path in paths)
            {
                geo.BeginFigure(path[0], false);
                foreach (var point in path.Skip(1))
                    geo.LineTo(point);
                geo.EndFigure(false);
            }
        }

        // A single point has no length to stroke, so it is drawn as a filled dot whose diameter is
        // StrokeWidth. No arrowhead exists in that case, because InkPaths needs two points for
        // one.
        if (first.Length == 1)
            context.DrawEllipse(pen.Brush, null, first[0], drawing.StrokeWidth / 2, drawing.StrokeWidth / 2);
        else
            context.DrawGeometry(null, pen, geometry);
    }

    private static IEnumerable<Point[]> InkPaths(SceneNote drawing, Size size)
    {
        // Points are scaled from the note's Width and Height to the control size. For a note 200
        // wide drawn 400 wide, x 50 becomes 100. The Math.Max call keeps a zero width from
        // dividing by zero.
        var points = drawing.Points.Where(p => p.Length == 2).Select(p =>
            new Point(p[0] * size.Width / Math.Max(1, drawing.Width), p[1] * size.Height / Math.Max(1, drawing.Height))).ToArray();
        if (points.Length == 0) yield break;
        yield return points;

        if (drawing.Kind != "arrow" || points.Length < 2) yield break;
        var last = points[^1];
        var previous = points[^2];
        var angle = Math.Atan2(last.Y - previous.Y, last.X - previous.X);
        // The head runs barb, tip, barb, with each barb 0.5 radians either side of the reverse of
        // the last segment. Its length is at least 12, or four times StrokeWidth.
        var head = Math.Max(12, drawing.StrokeWidth * 4);
        yield return
        [
            new Point(last.X - head * Math.Cos(angle - 0.5), last.Y - head * Math.Sin(angle - 0.5)),
            last,
            new Point(last.X - head * Math.Cos(angle + 0.5), last.Y - head * Math.Sin(angle + 0.5))
        ];
    }

    /// <summary>
    /// Counts a hit when the segment from from to to crosses an ink segment, or comes within radius
    /// plus half the stroke width of one. The segment from from to to also counts as hit when it
    /// passes that close to a lone point.
    /// </summary>
    public static bool HitsInk(SceneNote drawing, Size size, Point from, Point to, double radius)
    {
        var distanceTo = radius + drawing.StrokeWidth / 2;
        foreach (var pathPoints in InkPaths(drawing, size))
        {
            if (pathPoints.Length == 1 && Distance(pathPoints[0], from, to) <= distanceTo) return true;

            for (var i = 1; i < pathPoints.Length; i++)
            {
                var a = pathPoints[i - 1];
                var b = pathPoints[i];
                var r = b - a;
                var s = to - from;
                var denominator = Cross(r, s);
                // When the segments are near parallel, the denominator is about zero, so only the
                // distance check below applies.
                if (Math.Abs(denominator) > 1e-10)
                {
                    // t locates the crossing along the ink segment and u along the query segment;
                    // both must lie in 0 to 1.
                    var t = Cross(from - a, s) / denominator;
                    var u = Cross(from - a, r) / denominator;
                    if (t is >= 0 and <= 1 && u is >= 0 and <= 1) return true;
                }

                // For segments that do not cross, the shortest gap is always from one segment's
                // endpoint to the other segment. The minimum of these four distances is therefore
                // their separation.
                if (Math.Min(Math.Min(Distance(a, from, to), Distance(b, from, to)),
                        Math.Min(Distance(from, a, b), Distance(to, a, b))) <= distanceTo) return true;
            }
        }
        return false;
    }

    private static double Cross(Vector a, Vector b) => a.X * b.Y - a.Y * b.X;

    private static double Distance(Point p, Point a, Point b)
    {
        var ab = b - a;
        var lengthSquared = ab.X * ab.X + ab.Y * ab.Y;
        // The projection is clamped to the segment. For p (5,5), a (0,0) and b (10,0), t is 0.5
        // and the distance is 5. A zero-length segment measures to a.
        var t = lengthSquared == 0 ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / lengthSquared, 0, 1);
        var projection = a + ab * t;
        return Math.Sqrt(Math.Pow(p.X - projection.X, 2) + Math.Pow(p.Y - projection.Y, 2));
    }
}
