/*
 * Builds the controls for a horizontal row of calendar days: a panel placing cells side by side, a
 * bordered cell sized and coloured by its data item, and text blocks showing that item's day
 * number and course summary.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace VelteLin.UI.Views;

public partial class CalendarView : UserControl
{
    private static class DayTemplates
    {
        public static object BuildDaysPanel(IServiceProvider services)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
        }

        public static object BuildDayCell(IServiceProvider services)
        {
            var border = new Border();
            // Width and background bind by path to the cell's DataContext, so each day item sets
            // its own width while height stays fixed at 72.
            border.Bind(Layoutable.WidthProperty, new Binding("Width"));
            border.Height = 72;
            border.Bind(Border.BackgroundProperty, new Binding("Background"));
            border.BorderBrush = new ImmutableSolidColorBrush(0x14000000u);
            // Thickness runs left, top, right, bottom, so only the right edge is drawn and
            // neighbouring cells in the horizontal panel are split by a single line.
            border.BorderThickness = new Thickness(0, 0, 1, 0);
            return border;
        }

        public static object BuildDayNumber(IServiceProvider services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
            return text;
        }

        public static object BuildCourseSummary(IServiceProvider services)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("CourseSummary"));
            return text;
        }
    }
}
