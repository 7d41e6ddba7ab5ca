/*
 * Grid with nine fixed proportional columns spaced 12 apart and a minimum width of 1180.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public sealed class PeopleAuditColumnsGrid : Grid
{
    public PeopleAuditColumnsGrid()
    {
        ColumnDefinitions = new ColumnDefinitions("2.3*,1.25*,1.2*,0.8*,0.9*,1.25*,1.25*,1.15*,0.45*");
        ColumnSpacing = 12;
        MinWidth = 1180;
    }
}
