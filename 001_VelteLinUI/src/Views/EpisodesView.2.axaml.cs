using Material.Icons;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Pages;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Layout;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using SkiaSharp;

namespace VelteLin.UI.Views;

public partial class EpisodesView : UserControl
{
    public EpisodesView()
    {
        // Loads the controls declared in EpisodesView.axaml; without this call the view renders
        // empty.
        InitializeComponent();
    }
}
