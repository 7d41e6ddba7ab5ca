/*
 * Fills a file detail panel from one GetFileAsync call, turning missing values into "—" and dates
 * into local short strings. It keeps the opened file's id so the version-history command can pass
 * it to a callback supplied by the owner. Opening the history first closes this panel and then
 * invokes that callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.UI.Services;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Overlays;

/// <summary>
/// Read-only detail panel for a file: file details display and the
/// version history hand-off.
/// </summary>
public partial class FileDetailOverlayViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// Optional hand-off supplied by the owner; when null, OpenVersions only closes the panel.
    /// </summary>
    private readonly Action<string>? _openVersionHistory;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _fileName = string.Empty;

    [ObservableProperty]
    private string _mimeType = string.Empty;

    [ObservableProperty]
    private string _sizeLabel = string.Empty;

    [ObservableProperty]
    private string _uploaderLabel = string.Empty;

    [ObservableProperty]
    private string _createdLabel = string.Empty;

    [ObservableProperty]
    private string _updatedLabel = string.Empty;

    public string FileId { get; private set; } = string.Empty;

    public ObservableCollection<string> TagNames { get; } = [];

    public bool HasTags => TagNames.Count > 0;

    public FileDetailOverlayViewModel(AppServices services, Action<string>? openVersionHistory = null)
    {
        _services = services;
        _openVersionHistory = openVersionHistory;
    }

    [RelayCommand]
    private void Close()
    {
        IsVisible = false;
        TagNames.Clear();
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(HasTags));
    }

    public async Task OpenAsync(string fileId)
    {
        FileId = fileId;
        // CanOpenVersions reads FileId, so the command's enabled state must be re-queried whenever
        // the id changes.
        OpenVersionsCommand.NotifyCanExecuteChanged();
        IsVisible = true;
        IsLoading = true;
        ErrorMessage = string.Empty;
        TagNames.Clear();
        OnPropertyChanged(nameof(HasTags));

        try
        {
            var detail = await _services.ApiClient.GetFileAsync(fileId);
            FileName = detail.Name;
            MimeType = detail.MimeType ?? "—";
            // Size text comes from SharedFileTypeHelper.FormatSize; null MIME type and uploader
            // show "—" instead.
            SizeLabel = SharedFileTypeHelper.FormatSize(detail.SizeBytes);
            UploaderLabel = detail.UploaderName ?? "—";
            CreatedLabel = FormatDate(detail.CreatedAt);
            // A blank UpdatedAt means no update time, so it shows "—" rather than passing an empty
            // string through FormatDate.
            UpdatedLabel = string.IsNullOrWhiteSpace(detail.UpdatedAt) ? "—" : FormatDate(detail.UpdatedAt);
            // Tags are listed by name using the default string comparer, and HasTags is raised
            // once after the list is filled.
            foreach (var tag in detail.Tags.OrderBy(t => t.Name))
            {
                TagNames.Add(tag.Name);
            }
            OnPropertyChanged(nameof(HasTags));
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
    /// Ids starting with "reference:" (ordinal, case-sensitive) disable the version command; every
    /// other id, including an empty one, enables it.
    /// </summary>
    private bool CanOpenVersions() =>
        !FileId.StartsWith("reference:", StringComparison.Ordinal);

    [RelayCommand(CanExecute = nameof(CanOpenVersions))]
    private void OpenVersions()
    {
        // Guards the empty id that CanOpenVersions still allows, for example before any OpenAsync
        // call.
        if (string.IsNullOrWhiteSpace(FileId))
        {
            return;
        }

        // The panel is hidden before the callback runs, so the version history view replaces it
        // instead of stacking on top.
        Close();
        _openVersionHistory?.Invoke(FileId);
    }

    private static string FormatDate(string value)
    {
        // Unparseable text is returned as is; parsed values go to local time and are formatted
        // with the culture's "g" pattern.
        return DateTime.TryParse(value, out var parsed)
            ? parsed.ToLocalTime().ToString("g")
            : value;
    }
}
