/*
 * Lays its children out either side by side or stacked in one column, depending on whether the
 * width offered in measure is below CollapseAt. MeasureOverride rebuilds the column and row
 * definitions and reassigns every child's cell only when that mode flips, then lets the normal
 * grid measure run. It reports Grid as its style key, so Grid styles apply to it.
 */
using Avalonia;
using Avalonia.Controls;
using System;

namespace VelteLin.UI.Controls
{
    public class AdaptiveColumns : Grid
    {
        public static readonly StyledProperty<GridLength> FirstColumnWidthProperty =
            AvaloniaProperty.Register<AdaptiveColumns, GridLength>(nameof(FirstColumnWidth), new GridLength(220));

        public static readonly StyledProperty<double> CollapseAtProperty =
            AvaloniaProperty.Register<AdaptiveColumns, double>(nameof(CollapseAt), 640d);

        /// <summary>
        /// Null until the first measure, so the first pass always builds definitions.
        /// </summary>
        private bool? _stacked;

        public GridLength FirstColumnWidth
        {
            get => GetValue(FirstColumnWidthProperty);
            set => SetValue(FirstColumnWidthProperty, value);
        }

        public double CollapseAt
        {
            get => GetValue(CollapseAtProperty);
            set => SetValue(CollapseAtProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // With the default CollapseAt of 640, a width of 500 stacks the children into rows 0
            // and 1 of a single star column, while 800 puts them in columns 0 and 1.
            var stacked = availableSize.Width < CollapseAt;
            if (_stacked != stacked)
            {
                _stacked = stacked;
                ColumnDefinitions = new ColumnDefinitions();
                // Side by side, the first column takes FirstColumnWidth (220 by default) and the
                // star column takes the rest.
                ColumnDefinitions.Add(new ColumnDefinition(stacked ? GridLength.Star : FirstColumnWidth));
                if (!stacked)
                    ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                RowDefinitions = new RowDefinitions(stacked ? "Auto,Auto" : "Auto");
                for (var index = 0; index < Children.Count; index++)
                {
                    SetColumn(Children[index], stacked ? 0 : index);
                    SetRow(Children[index], stacked ? index : 0);
                }
            }

            return base.MeasureOverride(availableSize);
        }

        protected override Type StyleKeyOverride => typeof(Grid);
    }
}
