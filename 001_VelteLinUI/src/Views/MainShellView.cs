/*
 * Code-behind for the main shell. The constructor sets item templates for the navigation and
 * department lists and hooks key, size and load handlers. Width at load and on every resize goes
 * to the view model's layout update, and Ctrl or Meta plus K asks it for search. History and scrim
 * clicks run commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class MainShellView : UserControl
{
    public static readonly StyledProperty<bool> IsPresentationProperty =
        AvaloniaProperty.Register<MainShellView, bool>(
            nameof(IsPresentation));

    public bool IsPresentation
    {
        get => GetValue(IsPresentationProperty);
        set => SetValue(IsPresentationProperty, value);
    }

    public MainShellView()
    {
        InitializeComponent();
        NavList.ItemTemplate = new FuncDataTemplate<ShellNavItemViewModel>(BuildNavGroup);
        DepartmentList.ItemsPanel = DepartmentListPanelTemplate;
        DepartmentList.ItemTemplate = DepartmentItemTemplate;
        // Tunnel routing lets the shell see Ctrl+K before a focused child such as a text box does;
        // events already handled are skipped.
        AddHandler(
            InputElement.KeyDownEvent,
            OnKeyDown,
            RoutingStrategies.Tunnel,
            handledEventsToo: false);
        SizeChanged += OnSizeChanged;
        Loaded += OnLoaded;
    }

    private void OnHistoryItemClick(
        object? sender,
        RoutedEventArgs e)
    {
        // Clicks not from a history button, or whose command cannot run now, leave the event
        // unhandled.
        if (sender is not Button { DataContext: PageHistoryItem item } ||
            item.OpenCommand.CanExecute(null) == false)
        {
            return;
        }

        e.Handled = true;
        HistoryButton.Flyout?.Hide();
        item.OpenCommand.Execute(null);
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Pushes the width once at load, so compact layout is set before any resize happens.
        UpdateCompact(Bounds.Width);
        // Right after sign-in nothing has focus, so keys reach only the window; the shell takes
        // focus to see Ctrl+K.
        Focus();
    }

    private void OnSizeChanged(
        object? sender,
        SizeChangedEventArgs e)
    {
        UpdateCompact(e.NewSize.Width);
    }

    private void UpdateCompact(double width)
    {
        if (DataContext is MainShellViewModel vm)
        {
            vm.UpdateLayoutWidth(width);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta is included so the Command key on macOS also opens search.
        var command =
            (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
             e.KeyModifiers.HasFlag(KeyModifiers.Meta)) &&
            e.Key == Key.K;

        if (command == false)
        {
            return;
        }

        if (DataContext is MainShellViewModel vm)
        {
            vm.RequestSearch();
            // Marked handled only when a shell view model took the request; otherwise the key
            // keeps routing.
            e.Handled = true;
        }
    }

    private void OnMoreScrimPressed(
        object? sender,
        PointerPressedEventArgs e)
    {
        if (DataContext is MainShellViewModel vm)
        {
            vm.CloseMoreCommand.Execute(null);
        }
    }
}
