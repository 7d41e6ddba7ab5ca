/*
 * Builds the arrow geometry for dependency links between task bars on the timeline canvas. Build
 * first walks the section groups to give each visible bar a vertical centre, then sets each row's
 * dependency label and tooltip text. For each pair of visible bars it creates one link, passing
 * the bars that lie between the two rows as obstacles. The constructor turns the two endpoints and
 * those obstacles into an orthogonal route with rounded corners and an arrow head, exposed as
 * Path.
 */
using Avalonia;
using Avalonia.Media;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Renders dependency links across the visible timeline rows.</summary>
public sealed class TimelineDependencyViewModel
{
    public static IReadOnlyList<TimelineDependencyViewModel> Build(
        IEnumerable<TimelineSectionGroupViewModel> groups,
        IEnumerable<ProjectTask> tasks,
        double labelWidth,
        double canvasWidth = double.PositiveInfinity)
    {
        var links = new List<TimelineDependencyViewModel>();
        // Keyed by task id; holds only rows in expanded sections that have a bar. A duplicate id
        // keeps the last row seen.
        var visible = new Dictionary<string, (TimelineTaskRowViewModel Row, double CenterY)>();
        // Rows are 40 px tall below a 48 px top offset. For example, the first task in the first
        // expanded section is centred at 48 + 40 + 20 = 108, and the next task at 148.
        double y = 48;
        const double sectionHeight = 40;
        const double taskHeight = 40;
        foreach (var group in groups)
        {
            y += sectionHeight;
            // A collapsed section still uses its header height, but its tasks get no position, so
            // their links are dropped.
            if (group.IsCollapsed)
                continue;

            foreach (var task in group.Tasks)
            {
                if (task.HasBar)
                    visible[task.Card.Task.Id] = (task, y + taskHeight / 2);
                y += taskHeight;
            }
        }

        // ToDictionary throws if the same id appears twice in tasks.
        var names = tasks.ToDictionary(t => t.Id, t => t.Title, StringComparer.Ordinal);
        foreach (var target in groups.SelectMany(g => g.Tasks))
        {
            var ids = target.Card.Task.DependencyTaskIds.Distinct(StringComparer.Ordinal).ToList();
            // Labels are set for every row, including collapsed or bar-less ones, before the
            // visibility check below.
            target.DependencyLabel = ids.Count == 0 ? "" : $"← {ids.Count} ön koşul";
            target.DependencyDescription = string.Join("\n", ids.Select(id =>
                "Ön koşul: "
                + names.GetValueOrDefault(id, "Erişilemeyen task")
                + (visible.ContainsKey(id) ? "" : " (filtrelenmiş, kapalı bölümde veya tarih aralığı dışında / tarihsiz)")));
            // A target without a visible bar keeps its text but gets no arrows.
            if (!visible.TryGetValue(target.Card.Task.Id, out var end))
                continue;

            foreach (string id in ids)
            {
                // Self-references and predecessors that are not visible are skipped.
                if (id == target.Card.Task.Id || !visible.TryGetValue(id, out var start))
                    continue;

                // Each arrow runs from the right end of the predecessor bar to the left edge of
                // the dependent bar. Obstacles are 32 px tall boxes around visible bars centred
                // strictly between the two rows. The route is kept within 2 px of the label column
                // and the canvas edge.
                links.Add(new TimelineDependencyViewModel(
                    labelWidth + start.Row.BarLeft + start.Row.BarWidth,
                    start.CenterY,
                    labelWidth + target.BarLeft,
                    end.CenterY,
                    visible.Values
                        .Where(v => v.CenterY > Math.Min(start.CenterY, end.CenterY)
                                 && v.CenterY < Math.Max(start.CenterY, end.CenterY))
                        .Select(v => new Rect(labelWidth + v.Row.BarLeft,
                                              v.CenterY - 16,
                                              v.Row.BarWidth, 32))
                        .ToList(),
                    labelWidth + 2,
                    canvasWidth - 2));
            }
        }
        return links;
    }

    /// <summary>
    /// The arrow tip stops 3 px short of endX. laneY and arrivalY lie 20 px from each endpoint
    /// towards the other row, so horizontal runs use the gaps between rows. When both ends are on
    /// one row, direction is 0 and both equal startY.
    /// </summary>
    public TimelineDependencyViewModel(double startX, double startY, double endX, double endY,
                                       IReadOnlyList<Rect>? obstacles = null,
                                       double minimumX = 0, double maximumX = double.PositiveInfinity)
    {
        const double arrowX = 3;
        double tipX = endX - arrowX;
        int direction = Math.Sign(endY - startY);
        double exitX = Math.Min(startX + 8, maximumX);
        double laneY = startY + direction * 40 / 2;
        double arrivalY = endY - direction * 40 / 2;
        const double stub = 8;
        double approachX = tipX - stub;
        // With forward space the route is a single step. For example, startX 100 and endX 200 give
        // tipX 197 and verticalX max(106, 185) = 185.
        bool hasForwardSpace = startX + 16 < endX;
        double verticalX = hasForwardSpace
            ? Math.Max(startX + 6, tipX - 12)
            : approachX;

        // Choose the nearest vertical corridor that clears any row bars
        // between the two tasks.
        var points = new List<Point> { new(startX, startY) };
        // A corridor is clear when it stays at least 2 px outside every obstacle box.
        bool Clear(double x) => obstacles is null || obstacles.All(bar => x <= bar.Left - 2 || x >= bar.Right + 2);
        bool CandidateClear(double x) => x >= minimumX && x <= maximumX && Clear(x);
        if (!Clear(verticalX))
        {
            // Candidates are 8 px beyond either edge of each obstacle, plus the exit, approach and
            // minimum x values. The chosen x has the smallest summed distance to exitX and
            // approachX, so any x between them ties and the first one wins. If no candidate fits,
            // DefaultIfEmpty gives 0.
            double laneX = obstacles!
                .SelectMany(bar => new[] { bar.Left - 8, bar.Right + 8 })
                .Append(exitX).Append(approachX).Append(minimumX)
                .Where(CandidateClear)
                .DefaultIfEmpty()
                .MinBy(x => Math.Abs(x - exitX) + Math.Abs(x - approachX));
            points.AddRange(new[]
            {
                new Point(exitX, startY), new(exitX, laneY),
                new(laneX, laneY), new(laneX, arrivalY),
                new(approachX, arrivalY), new(approachX, endY)
            });
        }
        else if (hasForwardSpace)
            points.AddRange(new[] { new Point(verticalX, startY), new(verticalX, endY) });
        else
            points.AddRange(new[]
            {
                new Point(exitX, startY), new(exitX, laneY),
                new(approachX, laneY), new(approachX, endY)
            });
        points.Add(new(tipX, endY));

        // Walks backwards so removals don't shift indices still to visit. It drops interior points
        // that sit on a zero-length segment or continue straight ahead; a reversal, with a
        // negative dot product, is kept. The first and last points are never removed.
        for (int i = points.Count - 2; i > 0; i--)
        {
            Vector previous = points[i] - points[i - 1];
            Vector next = points[i + 1] - points[i];
            bool collinear = previous.Length == 0 || next.Length == 0
                || (previous.X * next.Y - previous.Y * next.X == 0d
                    && Vector.Dot(previous, next) >= 0);
            if (collinear)
                points.RemoveAt(i);
        }
        // Invariant formatting keeps '.' as the decimal separator, which Geometry.Parse needs in
        // any culture.
        string route = FormattableString.Invariant($"M {startX},{startY}");
        const double radius = 6;
        // Each corner becomes a line to an entry point and a quadratic curve through the corner.
        // Cut is capped at half the shorter adjacent segment so neighbouring curves can't overlap.
        // For example, segments of 10 and 40 give a cut of 5.
        for (int i = 1; i < points.Count - 1; i++)
        {
            var point = points[i];
            Vector incoming = point - points[i - 1];
            Vector outgoing = points[i + 1] - point;
            double cut = Math.Min(radius,
                Math.Min(incoming.Length, outgoing.Length) / 2);
            var entry = point - incoming / incoming.Length * cut;
            var exit = point + outgoing / outgoing.Length * cut;
            route += FormattableString.Invariant(
                $" L {entry.X},{entry.Y} Q {point.X},{point.Y} {exit.X},{exit.Y}");
        }
        route += FormattableString.Invariant($" L {tipX},{endY}");
        // Arrow head as an open chevron at the tip of the final horizontal segment.
        Path = Geometry.Parse(FormattableString.Invariant(
            $"{route} M {tipX - 5},{endY - 4} L {tipX},{endY} L {tipX - 5},{endY + 4}"));
    }

    public Geometry Path { get; }
}
