using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class FileExplorerView : UserControl
{
}
