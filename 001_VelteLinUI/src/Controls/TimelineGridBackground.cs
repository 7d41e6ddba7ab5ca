/*
 * Paints a timeline backdrop with one vertical divider per day, spaced DayWidth pixels apart, and
 * shades the sixth and seventh day of every seven with WeekendBrush. Render reads the three styled
 * properties and steps through day indices from zero until a column would start at or past the
 * control's width.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelteLin.UI.Controls
{
    public sealed class TimelineGridBackground : Control
    {
        public static readonly StyledProperty<double> DayWidthProperty =
            AvaloniaProperty.Register<TimelineGridBackground, double>(
                nameof(DayWidth),
                24d);

        public static readonly StyledProperty<IBrush?> StrokeProperty =
            AvaloniaProperty.Register<TimelineGridBackground, IBrush?>(nameof(Stroke));

        public static readonly StyledProperty<IBrush?> WeekendBrushProperty =
            AvaloniaProperty.Register<TimelineGridBackground, IBrush?>(nameof(WeekendBrush));

        public double DayWidth
        {
            get => GetValue(DayWidthProperty);
            set => SetValue(DayWidthProperty, value);
        }

        public IBrush? Stroke
        {
            get => GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public IBrush? WeekendBrush
        {
            get => GetValue(WeekendBrushProperty);
            set => SetValue(WeekendBrushProperty, value);
        }

        static TimelineGridBackground()
        {
            // A change to any of these properties triggers a redraw.
            AffectsRender<TimelineGridBackground>(StrokeProperty, WeekendBrushProperty, DayWidthProperty);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            var dayWidth = DayWidth;
            // With a zero width, dayIndex * dayWidth never grows, so the loop below would not end.
            if (!double.IsFinite(dayWidth) || dayWidth <= 0)
            {
                return;
            }

            var linePen = new Pen(Stroke, 0.5);

            var dayIndex = 0;
            // With a width of 100 and a DayWidth of 24, the dividers fall at x = 0, 24, 48, 72 and
            // 96.
            while (dayIndex * dayWidth < Bounds.Width)
            {
                var x = dayIndex * dayWidth;

                // Fill weekends
                if (dayIndex % 7 >= 5)
                {
                    // The fill is clipped at the right edge: with a width of 130, the column at x
                    // = 120 gets a width of 10.
                    var rect = new Rect(x, 0, Math.Min(dayWidth, Bounds.Width - x), Bounds.Height);
                    context.DrawRectangle(WeekendBrush, null, rect);
                }

                // The divider is drawn after the fill so it stays visible over the shading.
                context.DrawLine(linePen, new Point(x, 0), new Point(x, Bounds.Height));
                dayIndex++;
            }
        }
    }
}
