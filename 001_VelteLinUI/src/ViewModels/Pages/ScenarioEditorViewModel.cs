/*
 * Edits a text scenario file stored on the server and shows its review comments. A blank file id
 * puts the page into a fatal-error state at construction, and the load, save and comment paths all
 * return early in that state; otherwise loading starts unawaited. Loading fetches the file's name,
 * downloads its bytes, decodes them as UTF-8, and then lists comments oldest first. Saving writes
 * Content to a uniquely named temp file, uploads it to replace the server copy and deletes the
 * temp file whatever the outcome. Saving and commenting share IsBusy, while IsLoading covers
 * loading alone.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ScenarioEditorViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly Action _goBack;

    [ObservableProperty]
    private string _fileName = "Scenario";

    [ObservableProperty]
    private string _content = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasFatalError;

    [ObservableProperty]
    private string _commentDraft = string.Empty;

    public string FileId { get; }

    public bool HasBackNavigation => true;

    public ObservableCollection<VideoComment> Comments { get; } = new();

    public ScenarioEditorViewModel(AppServices services, string fileId, Action onBack)
    {
        _services = services;
        _goBack = onBack;
        FileId = fileId;
        // FileId is still stored as given; the early return skips the initial load entirely.
        if (string.IsNullOrWhiteSpace(fileId))
        {
            HasFatalError = true;
            ErrorMessage = "No scenario file specified.";
            return;
        }

        _ = LoadAsync();
    }

    /// <summary>Returns to the previous page.</summary>
    [RelayCommand]
    private void GoBack()
    {
        _goBack();
    }

    /// <summary>Reloads the scenario content and comments from the server.</summary>
    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    /// <summary>Uploads the edited text, replacing the file content on the server.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Skips the save while another save or a comment post holds IsBusy.
        if (HasFatalError || IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        // The GUID, formatted as 32 hex digits without hyphens, keeps repeated saves of the same
        // file id from colliding on one temp path.
        var tempPath = Path.Combine(Path.GetTempPath(), $"zallelor-scenario-{FileId}-{Guid.NewGuid():N}.txt");
        try
        {
            // Writes UTF-8 without a byte-order mark, matching the UTF-8 decoding in LoadAsync, so
            // text survives a save and reload unchanged.
            await File.WriteAllTextAsync(tempPath, Content, new UTF8Encoding(false));
            var updated = await _services.ApiClient.ReplaceFileContentAsync(FileId, tempPath);
            // FileName follows the name in the server's response instead of keeping the previously
            // loaded one.
            FileName = updated.Name;
            StatusMessage = "Scenario saved.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on both success and failure, before IsBusy is released.
            TryDelete(tempPath);
            IsBusy = false;
        }
    }

    /// <summary>Posts a new review comment and appends it to the list.</summary>
    [RelayCommand]
    private async Task AddCommentAsync()
    {
        // Whitespace-only drafts are ignored, and the text that is posted is trimmed.
        if (HasFatalError || string.IsNullOrWhiteSpace(CommentDraft))
            return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var comment = await _services.ApiClient.AddVideoCommentAsync(FileId, new CreateVideoCommentRequest
            {
                Content = CommentDraft.Trim(),
            });
            // The new comment goes to the end without re-sorting; only a reload orders the list by
            // CreatedAt again.
            Comments.Add(comment);
            // The draft is cleared only after a successful post, so a failed post keeps the typed
            // text.
            CommentDraft = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadAsync()
    {
        if (HasFatalError)
            return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        // Clearing first stops a refresh from duplicating entries; if a fetch fails, the list
        // stays empty.
        Comments.Clear();
        try
        {
            var file = await _services.ApiClient.GetFileAsync(FileId);
            FileName = file.Name;
            var data = await _services.ApiClient.DownloadFileAsync(FileId);
            Content = Encoding.UTF8.GetString(data);
            var comments = await _services.ApiClient.ListVideoCommentsAsync(FileId);
            // OrderBy is a stable sort, so comments with equal timestamps keep the order the
            // server returned.
            foreach (var comment in System.Linq.Enumerable.OrderBy(comments, c => c.CreatedAt))
                Comments.Add(comment);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called from SaveAsync's finally block. Swallowing errors here keeps a cleanup failure from
    /// escaping and replacing the save's own result or error message.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // best effort temp cleanup
        }
    }
}
