/*
 * Keeps the opened folders as a stack that forms the navigation path. Opening a folder pushes and
 * selects it; going up pops and selects the new top, or nothing at the root. Every move ends in
 * ShowChildrenAsync, which rebuilds the path label, raises CanGoUp and refills Folders with the
 * current folder's children sorted by name.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Api;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>
/// Browses the folder tree one level at a time; the folder opened last is the selection.
/// </summary>
public partial class FolderPickerViewModel(IApiClient api) : ObservableObject
{
    /// <summary>
    /// The top is the deepest opened folder; a Stack enumerates top first, so the label code
    /// reverses it.
    /// </summary>
    private readonly Stack<Folder> _path = new();

    public ObservableCollection<Folder> Folders { get; } = [];

    [ObservableProperty]
    private Folder? _selectedFolder;

    [ObservableProperty]
    private string _pathLabel = "/";

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool CanGoUp => _path.Count > 0;

    /// <summary>Lists the top-level folders, the first time only.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        // Both checks stop a repeat load from throwing away a position the user has already
        // reached.
        if (Folders.Count == 0 && _path.Count == 0) await ShowChildrenAsync(null);
    }

    [RelayCommand]
    private async Task OpenAsync(Folder? folder)
    {
        if (folder is null) return;
        _path.Push(folder);
        SelectedFolder = folder;
        await ShowChildrenAsync(folder.Id);
    }

    [RelayCommand]
    private async Task UpAsync()
    {
        if (_path.Count == 0) return;
        _path.Pop();
        SelectedFolder = _path.Count > 0 ? _path.Peek() : null;
        await ShowChildrenAsync(SelectedFolder?.Id);
    }

    private async Task ShowChildrenAsync(string? parentId)
    {
        // Opening A then B gives "/A/B"; an empty stack gives "/".
        PathLabel = "/" + string.Join("/", _path.Reverse().Select(f => f.Name));
        // CanGoUp is computed, so its change is raised by hand after every path change.
        OnPropertyChanged(nameof(CanGoUp));
        ErrorMessage = string.Empty;
        // Cleared before the call, so a failed listing leaves an empty list beside the error.
        Folders.Clear();
        try
        {
            foreach (var folder in (await api.ListFoldersAsync(parentId)).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                Folders.Add(folder);
        }
        catch (Exception error)
        {
            ErrorMessage = error.Message;
        }
    }
}
