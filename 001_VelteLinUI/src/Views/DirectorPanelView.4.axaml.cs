using Avalonia.Controls;
using VelteLin.Core.Goals;
using VelteLin.Core.Logging;
using VelteLin.Core.Projects;
using VelteLin.Core.Tasks;
using VelteLin.Core.VideoGeneration;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class DirectorPanelView : UserControl
{
  public DirectorPanelView()
  {
    // Loads the paired XAML, whose compiled bindings expect a DirectorPanelViewModel as
    // DataContext.
    InitializeComponent();
  }
}
