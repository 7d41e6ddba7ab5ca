/*
 * Uploads a file after asking the API to preview its name against the folder's naming rules. If
 * there are no rules or the name already passes, it uploads straight away. Otherwise it fills the
 * overlay's state and waits for the user to confirm a corrected name. A one-slot semaphore runs
 * uploads one at a time, because one shared instance per AppServices holds the state of a single
 * overlay. Edits to FileName start a debounced validation, and a version counter discards stale
 * results. ConfirmAsync completes the pending wait, and Cancel cancels the linked token.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Overlays;

public partial class UploadNamingViewModel : ObservableObject
{
    /// <summary>
    /// The weak table keys the shared instance to its AppServices, so the table does not keep the
    /// instance alive after the services object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<AppServices, UploadNamingViewModel> Instances = new();

    private readonly AppServices _services;
    /// <summary>
    /// Limited to one holder, so overlapping UploadAsync calls wait their turn instead of
    /// overwriting _confirmation, _folderId and _extension.
    /// </summary>
    private readonly SemaphoreSlim _queue;
    private TaskCompletionSource<string?>? _confirmation;
    private CancellationTokenSource? _cancellation;
    private string _folderId = string.Empty;
    private string _extension = string.Empty;
    /// <summary>
    /// Increased by each validation start and by UploadAsync's cleanup; a validation whose captured
    /// number no longer matches drops its results.
    /// </summary>
    private int _validationVersion;

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private string _fileName = string.Empty;
    [ObservableProperty] private string _originalName = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private string _patterns = string.Empty;
    [ObservableProperty] private List<string> _suggestions = [];
    [ObservableProperty] private string? _selectedSuggestion;
    [ObservableProperty] private double _progress;

    public UploadNamingViewModel(AppServices services)
    {
        _services = services;
        _queue = new SemaphoreSlim(1);
    }

    public static UploadNamingViewModel Shared(AppServices services) =>
        Instances.GetValue(services, static s => new UploadNamingViewModel(s));

    public bool CanUpload => IsValid && !IsChecking && !IsUploading;
    public bool HasSuggestions => Suggestions.Count > 0;
    public bool HasNameChange => !string.Equals(OriginalName, FileName, StringComparison.Ordinal);
    public bool CanApplySuggestion => !IsUploading && SelectedSuggestion is not null;
    /// <summary>
    /// P0 multiplies by 100, so a Progress of 0.42 shows as 42 percent, formatted in the current
    /// culture.
    /// </summary>
    public string ProgressLabel => $"Yükleniyor… {Progress:P0}";

    public async Task<AppFile> UploadAsync(
        string path,
        string folderId,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string? fileName = null)
    {
        // If cancellation happens while the call is queued, WaitAsync throws before the try block,
        // so the finally block never releases a slot that was not taken.
        await _queue.WaitAsync(cancellationToken);
        try
        {
            var sourceName = fileName ?? Path.GetFileName(path);
            var preview = await _services.ApiClient.PreviewUploadNameAsync(folderId, sourceName, cancellationToken);
            if (!preview.HasRules || preview.IsValid)
                return await _services.ApiClient.UploadFileAsync(path, folderId, progress, cancellationToken: cancellationToken, fileName: sourceName);

            // Linked so that either the caller's token or the Cancel command ends both the
            // confirmation wait and the upload.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _folderId = folderId;
            _extension = Path.GetExtension(sourceName);
            OriginalName = FileName = sourceName;
            Progress = 0;
            IsUploading = false;
            IsChecking = false;
            SelectedSuggestion = null;
            ApplyPreview(preview);
            // Continuations run asynchronously, so the rest of UploadAsync does not run inline
            // inside ConfirmAsync's TrySetResult call.
            _confirmation = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            IsVisible = true;
            // When cancelled, this throws OperationCanceledException, and the finally block hides
            // the overlay.
            var confirmedName = await _confirmation.Task.WaitAsync(_cancellation.Token);
            IsUploading = true;
            // Each progress value goes both to the overlay's Progress and to the caller's
            // reporter.
            return await _services.ApiClient.UploadFileAsync(path, folderId, new Progress<double>(p => { Progress = p; progress?.Report(p); }), cancellationToken: _cancellation.Token, fileName: confirmedName);
        }
        finally
        {
            IsVisible = false;
            // Invalidates any validation still in flight, so it cannot write Message or IsChecking
            // after the overlay closes.
            _validationVersion++;
            IsUploading = false;
            _confirmation = null;
            _cancellation?.Dispose();
            _cancellation = null;
            _queue.Release();
        }
    }

    private async Task ValidateAsync(bool debounce = true)
    {
        // If the user types twice within 250 ms, the first call captures 1 and the second 2. The
        // first wakes, sees the mismatch and returns, leaving IsChecking for the second call to
        // reset.
        var version = ++_validationVersion;
        IsChecking = true;
        IsValid = false;
        try
        {
            if (debounce) await Task.Delay(250);
            if (version != _validationVersion || !IsVisible) return;
            // Local checks fail without making a request: a blank name, a path separator or NUL
            // character, or a changed extension (compared case-insensitively).
            if (string.IsNullOrWhiteSpace(FileName)
                || FileName.IndexOfAny(['/', '\\', '\0']) >= 0
                || !string.Equals(Path.GetExtension(FileName), _extension, StringComparison.OrdinalIgnoreCase))
            {
                Message = $"Geçerli bir dosya adı girin; {_extension} uzantısını koruyun.";
                return;
            }
            var result = await _services.ApiClient.PreviewUploadNameAsync(_folderId, FileName, _cancellation!.Token);
            if (version == _validationVersion && IsVisible) ApplyPreview(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (version == _validationVersion) Message = ex.Message; }
        finally { if (version == _validationVersion) IsChecking = false; }
    }

    private void ApplyPreview(UploadNamingPreview preview)
    {
        IsValid = preview.IsValid;
        Message = string.IsNullOrWhiteSpace(preview.Message)
            ? (preview.IsValid ? "Dosya adı kurala uygun." : "Dosya adını kurala göre düzenleyin.")
            : preview.Message;
        Patterns = string.Join("\n", preview.ExpectedPatterns);
        // Keeps only suggestions with the original extension and removes exact duplicates.
        var parsedSuggestions = preview.Suggestions
            .Where(name => string.Equals(Path.GetExtension(name), _extension, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Reassigns only when the contents differ, which avoids a change notification for an
        // identical list.
        if (!Suggestions.SequenceEqual(parsedSuggestions)) Suggestions = parsedSuggestions;
        // Clears a selection that is no longer among the suggestions.
        if (SelectedSuggestion is not null && !Suggestions.Contains(SelectedSuggestion)) SelectedSuggestion = null;
    }

    [RelayCommand]
    private void UseSuggestion(string? name)
    {
        // Setting FileName starts validation through OnFileNameChanged.
        if (!IsUploading && name is not null) FileName = name;
    }

    [RelayCommand]
    private void ApplySuggestion()
    {
        if (CanApplySuggestion) UseSuggestion(SelectedSuggestion);
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Revalidates at once without the delay. CanUpload is checked again afterwards because the
        // server may reject the name.
        if (!CanUpload) return;
        await ValidateAsync(false);
        if (CanUpload) _confirmation?.TrySetResult(FileName);
    }

    [RelayCommand]
    private void Cancel() => _cancellation?.Cancel();

    partial void OnIsCheckingChanged(bool value) => OnPropertyChanged(nameof(CanUpload));
    partial void OnIsUploadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(CanApplySuggestion));
    }
    partial void OnIsValidChanged(bool value) => OnPropertyChanged(nameof(CanUpload));
    partial void OnFileNameChanged(string value)
    {
        OnPropertyChanged(nameof(HasNameChange));
        // Started without awaiting; the version counter inside ValidateAsync settles races between
        // overlapping edits.
        if (IsVisible && !IsUploading) _ = ValidateAsync();
    }
    partial void OnOriginalNameChanged(string value) => OnPropertyChanged(nameof(HasNameChange));
    partial void OnSuggestionsChanged(List<string> value) => OnPropertyChanged(nameof(HasSuggestions));
    partial void OnSelectedSuggestionChanged(string? value) => OnPropertyChanged(nameof(CanApplySuggestion));
    partial void OnProgressChanged(double value) => OnPropertyChanged(nameof(ProgressLabel));
}
