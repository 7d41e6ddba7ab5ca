/*
 * Grid that switches between three and two columns at a 450px width, and sets the "narrow" class
 * while narrow so styles can rearrange children. It uses Grid's styles through StyleKeyOverride.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace VelteLin.UI.Controls;

public class ContentMetadataGrid : Grid {

    protected override Type StyleKeyOverride => typeof(Grid);

    /// <summary>
    /// Null until the first size change, so that first change always applies a layout.
    /// </summary>
    private bool? _narrow;

    public ContentMetadataGrid() {
        RowDefinitions = new RowDefinitions("Auto,Auto");
        ColumnDefinitions = // Base: 3 kolon.
                            // Eşik: Width < 450px → narrow sınıfı, 2 kolona collapse.
                            new ColumnDefinitions("*,*,Auto");
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) {
        var wide = Bounds.Width >= 450;
        // For example, a width of 500 while already wide returns here, so the columns are not
        // rebuilt on every resize.
        if (_narrow == !wide) {
            return;
        }
        _narrow = !wide;
        ColumnDefinitions = new ColumnDefinitions(wide ? "*,*,Auto" : "*,*");
        Classes.Set("narrow", !wide);
    }
}
