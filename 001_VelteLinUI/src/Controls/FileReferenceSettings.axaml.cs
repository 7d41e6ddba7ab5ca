/*
 * Avalonia user control whose constructor loads its markup-defined layout and which adds no
 * behavior of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Controls;

public partial class FileReferenceSettings : UserControl
{
    public FileReferenceSettings()
    {
        // Named controls from the markup exist only after this call returns.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

}
