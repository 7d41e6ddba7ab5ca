/*
 * Code-behind for an Avalonia user control whose layout comes from its paired XAML.
 */
using Avalonia.Controls;

namespace VelteLin.UI.Controls;

public partial class FileGallery : UserControl
{
    public FileGallery()
    {
        // Loads the XAML-defined content into this control.
        InitializeComponent();
    }
}
