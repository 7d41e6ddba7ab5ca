/*
 * Grid with a stretching first column and an auto-sized second one, styled as a plain Grid.
 */
using System;
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public class EpisodeTableGrid : Grid {

    protected override Type StyleKeyOverride => typeof(Grid);

    public EpisodeTableGrid() {
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
    }
}
