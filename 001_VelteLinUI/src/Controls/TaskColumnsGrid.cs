/*
 * Grid with six columns, where the second takes the remaining width, spaced 8 apart.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace VelteLin.UI.Controls;

public sealed class TaskColumnsGrid : Grid
{
    public TaskColumnsGrid()
    {
        ColumnDefinitions = new ColumnDefinitions("36,*,160,140,150,100");
        ColumnSpacing = 8;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }
}
