/*
 * Handles file drag-and-drop for the upload staging view: drag-over signals whether a drop would
 * be accepted, and a drop turns the dropped files into picked files for the view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Views;

public partial class UploadStagingView : UserControl
{
    public UploadStagingView()
    {
        InitializeComponent();
    }

    private UploadStagingViewModel? ViewModel => DataContext as UploadStagingViewModel;

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only while the dragged data holds files, otherwise the drop is refused.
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

        var files = e.DataTransfer.TryGetFiles();
        // Entries that are not files, such as folders, are filtered out.
        var picked = files?
            .OfType<Avalonia.Platform.Storage.IStorageFile>()
            .Select(AvaloniaFilePickerService.FromStorageFile)
            .ToList();

        // Nothing is passed on when no file survives the filter.
        if (picked is null || picked.Count == 0)
        {
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        await ViewModel.AddPickedFilesAsync(picked);
    }
}
