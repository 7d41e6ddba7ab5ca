/*
 * User control whose code-behind only loads its markup.
 */
using Avalonia.Controls;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Controls;

public partial class ProjectContentView : UserControl
{
  public ProjectContentView()
  {
    InitializeComponent();
  }
}
