/*
 * Switches a grid between one row of four columns (star, 160, 100, 150) and a two-by-two layout
 * when the offered width drops below 600. Definitions, spacing and child cells are rebuilt only
 * when that mode changes.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls
{
    public class AdminUserColumns : Grid
    {
        private bool? _compact;

        protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
        {
            var compact = availableSize.Width < 600;
            if (_compact != compact)
            {
                _compact = compact;
                ColumnDefinitions = new ColumnDefinitions(compact ? "*,*" : "*,160,100,150");
                RowDefinitions = new RowDefinitions(compact ? "Auto,Auto" : "Auto");
                RowSpacing = compact ? 10 : 0;
                ColumnSpacing = 12;
                for (var index = 0; index < Children.Count; index++)
                {
                    // In compact mode children 0 to 3 land at (column, row) (0,0), (1,0), (0,1),
                    // (1,1).
                    SetColumn(Children[index], compact ? index % 2 : index);
                    SetRow(Children[index], compact ? index / 2 : 0);
                }
            }

            return base.MeasureOverride(availableSize);
        }
    }
}
