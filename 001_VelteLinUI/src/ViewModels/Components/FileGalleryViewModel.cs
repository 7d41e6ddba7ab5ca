using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>
/// Files shown as preview cards (a task's attachments). Opening a card hands its file to the owner.
/// </summary>
public sealed partial class FileGalleryViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _services;
    private readonly Action<AppFile> _open;
    private CancellationTokenSource _thumbnails = new();

    public FileGalleryViewModel(AppServices services, Action<AppFile> open)
    {
        _services = services;
        _open = open;
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasItems));
    }

    public ObservableCollection<ExplorerItemViewModel> Items { get; } = new();

    public bool HasItems => Items.Count > 0;

    /// <summary>Replaces the cards; thumbnails still loading for the old ones are cancelled.</summary>
    public void SetFiles(IEnumerable<AppFile> files)
    {
        _thumbnails.Cancel();
        _thumbnails = new CancellationTokenSource();
        Items.Clear();
        foreach (var file in files)
            Items.Add(ExplorerItemViewModel.FromFile(file));
        _ = LoadThumbnailsAsync(Items.ToList(), _thumbnails.Token);
    }

    [RelayCommand]
    private void Open(ExplorerItemViewModel? item)
    {
        if (item?.File is { } file)
            _open(file);
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<ExplorerItemViewModel> items, CancellationToken cancellationToken)
    {
        foreach (var item in items)
        {
            try
            {
                await item.EnsureThumbnailAsync(_services, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // A card whose thumbnail can't be read keeps its file icon.
            }
        }
    }

    public void Dispose()
    {
        _thumbnails.Cancel();
        Items.Clear();
    }
}
