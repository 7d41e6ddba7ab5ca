using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using VelteLin.UI.ViewModels.Pages;
using System.ComponentModel;
using System.Linq;

namespace VelteLin.UI.Views;

public partial class FileExplorerView : UserControl
{
    public FileExplorerView()
    {
        InitializeComponent();
        ItemsList.ItemTemplate = new FuncDataTemplate<ExplorerItemViewModel>((_, _) => BuildFileCard());
        ListRows.ItemTemplate = new FuncDataTemplate<ExplorerItemViewModel>((_, _) => BuildFileRow());
        FileTagsList.ItemsPanel = CreateTagPanelTemplate();
        FileTagsList.ItemTemplate = CreateTagBadgeTemplate();
        AvailableTagsList.ItemsPanel = CreateSuggestionPanelTemplate();
        AvailableTagsList.ItemTemplate = CreateSuggestionButtonTemplate();
        ShareLinksList.ItemTemplate = FileExplorerEntryTemplate.Build();

        // Keep the view-model informed of the viewport width as the view is resized.
        SizeChanged += (_, e) =>
            ViewModel?.UpdateViewportWidth(e.NewSize.Width);

        // The view-model may be assigned after construction; once it is, push the
        // current width through so it can lay out without waiting for the next resize.
        DataContextChanged += (_, _) =>
            ViewModel?.UpdateViewportWidth(Bounds.Width);
    }

    /// <summary>
    /// This is null whenever DataContext is some other type, and then every handler returns without
    /// acting.
    /// </summary>
    private FileExplorerViewModel? ViewModel => DataContext as FileExplorerViewModel;

    private async void OnCardTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Ignore taps that originated from a button; buttons handle their own click.
        if (e.Source is Visual { } sourceVisual &&
            sourceVisual.FindAncestorOfType<Button>(includeSelf: true) is not null)
        {
            return;
        }

        // Prefer the sender's bound item, fall back to walking up the tree.
        var item = (sender as Control)?.DataContext as ExplorerItemViewModel
                   ?? FindExplorerItem(e.Source as Control);

        if (item is null)
        {
            return;
        }

        ViewModel.SelectedItem = item;

        // A single tap opens folder-like items in any layout, while files are only selected.
        if (item.IsFolderLike && ViewModel.OpenItemCommand.CanExecute(item))
        {
            await ViewModel.OpenItemCommand.ExecuteAsync(item);
        }

        // Only reached when an item was found, so taps on buttons or empty space stay unhandled.
        e.Handled = true;
    }

    private async void OnItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // If the tapped element has no bound item, the current selection is opened instead.
        var item = FindExplorerItem(e.Source as Control) ?? ViewModel.SelectedItem;
        if (item is null)
        {
            return;
        }

        ViewModel.SelectedItem = item;
        // Unlike a single tap, a double tap opens files as well as folders.
        if (ViewModel.OpenItemCommand.CanExecute(item))
        {
            await ViewModel.OpenItemCommand.ExecuteAsync(item);
        }
    }

    /// <summary>
    /// In the compact layout a single tap navigates into folders.
    /// </summary>
    private async void OnItemTapped(object? sender, TappedEventArgs e)
    {
        var viewModel = ViewModel;
        // Single-tap navigation applies only in the compact layout, and only for folder-like
        // items.
        if (viewModel is not { IsCompactLayout: true })
        {
            return;
        }

        var item = FindExplorerItem(e.Source as Control);
        if (item is null || !item.IsFolderLike)
        {
            return;
        }

        ViewModel.SelectedItem = item;
        if (ViewModel.OpenItemCommand.CanExecute(item))
        {
            await ViewModel.OpenItemCommand.ExecuteAsync(item);
        }
    }

    private void OnCardContextMenuOpening(object? sender, CancelEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Make sure right-clicking an item selects it so the menu entries apply to it.
        var control = (sender as ContextMenu)?.PlacementTarget as Control
                   ?? sender as Control;
        var item = (control?.DataContext as ExplorerItemViewModel)
                   ?? FindExplorerItem(control);
        if (item is not null)
        {
            ViewModel.SelectedItem = item;
        }
    }

    /// <summary>
    /// Walk up logical parents looking for the explorer item bound as data-context.
    /// </summary>
    private static ExplorerItemViewModel? FindExplorerItem(Control? control)
    {
        // Parent follows the logical tree and the walk stops at the first parent that is not a
        // Control.
        for (var current = control; current is not null; current = current.Parent as Control)
        {
            if (current.DataContext is ExplorerItemViewModel item)
            {
                return item;
            }
        }

        return null;
    }


    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Only drags carrying files are accepted, and they are shown as a copy rather than a move.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // Entries that are not IStorageFile, such as dropped folders, are dropped here, and a null
        // result from TryGetFiles passes through as null.
        var files = e.DataTransfer.TryGetFiles()?
            .OfType<IStorageFile>()
            .Select(Services.AvaloniaFilePickerService.FromStorageFile)
            .ToList();

        // Covers both a null list and one with no files left after filtering, so nothing is
        // uploaded.
        if (files is not { Count: > 0 })
        {
            return;
        }

        // The copy effect is set before awaiting the upload, while the drop event is still being
        // handled.
        e.DragEffects = DragDropEffects.Copy;
        await ViewModel.UploadPickedFilesAsync(files);
    }
}
