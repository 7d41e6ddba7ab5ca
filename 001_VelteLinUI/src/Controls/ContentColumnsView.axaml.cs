using Avalonia.Automation;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Controls;

/// <summary>
/// Reusable content column layout: metadata fields, file list, text editor, music playback and comments.
/// </summary>
public partial class ContentColumnsView : UserControl
{
}
