/*
 * Splits a row into a fixed 224-pixel left column and a second column that takes all remaining
 * width.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls
{
    public sealed class TimelineColumnsGrid : Grid
    {
        public TimelineColumnsGrid()
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(224d, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star)
            ];
        }
    }
}
