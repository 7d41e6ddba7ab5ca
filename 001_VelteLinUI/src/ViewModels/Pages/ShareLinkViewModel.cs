/*
 * Opens a share from pasted text by pulling out a token, fetching the share's info, and then
 * either unlocking it at once or waiting for a password that returns an access token. Once a share
 * is unlocked, a folder share lists its files sorted by name, and a file share with an image MIME
 * type loads a preview. Downloads fetch the bytes first and then write them through the file
 * picker. The fields _activeToken and _shareAccessToken carry state between commands, and
 * OpenTokenAsync resets both, so each open starts from nothing.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ShareLinkViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _tokenInput = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// The properties HasInfo, IsFileShare, IsFolderShare and ShowContent are computed from Info,
    /// so each change to Info re-raises them for the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInfo))]
    [NotifyPropertyChangedFor(nameof(IsFileShare))]
    [NotifyPropertyChangedFor(nameof(IsFolderShare))]
    [NotifyPropertyChangedFor(nameof(ShowContent))]
    private ShareInfo? _info;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPasswordGate))]
    private bool _needsPassword;

    /// <summary>
    /// While NeedsPassword is true, the password gate and the content are shown in opposite cases
    /// of IsUnlocked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPasswordGate))]
    [NotifyPropertyChangedFor(nameof(ShowContent))]
    private bool _isUnlocked;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private Bitmap? _previewImage;

    [ObservableProperty]
    private ShareFileItemViewModel? _selectedFile;

    public ObservableCollection<ShareFileItemViewModel> FolderFiles { get; } = [];

    public bool HasInfo => Info is not null;

    public bool IsFileShare =>
        string.Equals(Info?.ResourceType, "file", StringComparison.OrdinalIgnoreCase);

    public bool IsFolderShare =>
        string.Equals(Info?.ResourceType, "folder", StringComparison.OrdinalIgnoreCase);

    public bool HasPreview => PreviewImage is not null;

    public bool ShowPasswordGate => NeedsPassword && !IsUnlocked;

    public bool ShowContent => IsUnlocked && Info is not null;

    public bool CanGoBack => _goBack is not null;

    /// <summary>
    /// This is set only after GetShareInfoAsync succeeds, and the other commands treat an empty
    /// value as "no share opened".
    /// </summary>
    private string? _activeToken;
    /// <summary>
    /// This stays null for shares without a password and is passed unchanged to every content and
    /// download call.
    /// </summary>
    private string? _shareAccessToken;
    private readonly AppServices _services;
    private readonly Action? _goBack;

    public ShareLinkViewModel(AppServices services, string? initialToken = null, Action? goBack = null)
    {
        _services = services;
        _goBack = goBack;

        if (!string.IsNullOrWhiteSpace(initialToken))
        {
            TokenInput = initialToken.Trim();
            // The constructor does not await this task; any failure inside it is caught there and
            // shown through ErrorMessage.
            _ = OpenTokenAsync();
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        _goBack?.Invoke();
    }

    [RelayCommand]
    private async Task OpenTokenAsync()
    {
        var token = ExtractToken(TokenInput);
        if (string.IsNullOrWhiteSpace(token))
        {
            ErrorMessage = "Paste a share token (or a /share/{token} URL).";
            return;
        }

        // Everything from a previous share is cleared before the request, so a failed open leaves
        // none of its data on screen.
        IsBusy = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        Info = null;
        NeedsPassword = false;
        IsUnlocked = false;
        _shareAccessToken = null;
        _activeToken = null;
        PreviewImage = null;
        FolderFiles.Clear();
        SelectedFile = null;

        try
        {
            var info = await _services.ApiClient.GetShareInfoAsync(token);
            _activeToken = token;
            Info = info;
            NeedsPassword = info.RequiresPassword;

            // Shares without a password are unlocked within the same busy period, and the finally
            // block below still clears IsBusy.
            if (!info.RequiresPassword)
            {
                await UnlockContentAsync();
                return;
            }

            StatusMessage = "This share requires a password.";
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

    [RelayCommand]
    private async Task VerifyPasswordAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeToken) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Enter the share password.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // The password is cleared only on success, so after a wrong password it stays in the
            // box for a retry.
            var verified = await _services.ApiClient.VerifySharePasswordAsync(_activeToken, Password);
            _shareAccessToken = verified.AccessToken;
            Password = string.Empty;
            await UnlockContentAsync();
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

    [RelayCommand]
    private async Task DownloadAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeToken) || !IsUnlocked)
            return;

        // A file share passes a null fileId, which downloads the shared resource itself; a folder
        // share needs a selected file.
        var fileId = IsFolderShare ? SelectedFile?.Id : null;
        var suggestedName = IsFolderShare ? (SelectedFile?.Name ?? "download") : (Info?.Name ?? "download");
        if (IsFolderShare && string.IsNullOrWhiteSpace(fileId))
        {
            ErrorMessage = "Select a file to download.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            // The bytes are downloaded before the picker opens, so a cancelled picker discards
            // them without setting a status.
            var bytes = await _services.ApiClient.DownloadShareFileAsync(_activeToken, fileId, _shareAccessToken);
            var picked = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest
            {
                SuggestedFileName = suggestedName
            });

            // A null pick or a pick with no writer returns quietly, and IsBusy is still reset by
            // the finally block.
            if (picked?.OpenWriteAsync is null)
                return;

            await using var stream = await picked.OpenWriteAsync(CancellationToken.None);
            await stream.WriteAsync(bytes);
            StatusMessage = $"Saved {suggestedName}";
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

    [RelayCommand]
    private async Task PreviewSelectedAsync(ShareFileItemViewModel? item)
    {
        // The selection is updated even when the item is null, so selecting nothing also clears
        // SelectedFile.
        SelectedFile = item;
        if (item is null || string.IsNullOrWhiteSpace(_activeToken))
            return;

        if (item.IsImage)
            await LoadPreviewAsync(item.Id);
        else
        {
            PreviewImage = null;
            StatusMessage = item.IsMedia
                ? "Download to open this media file."
                : "Select Download to save this file.";
        }
    }

    /// <summary>
    /// This method has no catch of its own, so failures reach the caller's catch and end up in
    /// ErrorMessage. IsUnlocked is set first, so a failed folder listing leaves an empty content
    /// area alongside the error.
    /// </summary>
    private async Task UnlockContentAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeToken) || Info is null)
            return;

        IsUnlocked = true;
        StatusMessage = string.Empty;
        FolderFiles.Clear();

        if (IsFolderShare)
        {
            var files = await _services.ApiClient.GetShareContentsAsync(_activeToken, _shareAccessToken);
            // Sorting ignores case, so "apple.png" comes before "Banana.txt".
            foreach (var file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                FolderFiles.Add(new ShareFileItemViewModel(file));
            return;
        }

        if (IsImageMime(Info.MimeType))
            await LoadPreviewAsync(null);
    }

    /// <summary>
    /// Any failure to download or decode is swallowed and the preview is cleared, so a broken image
    /// shows no error message.
    /// </summary>
    private async Task LoadPreviewAsync(string? fileId)
    {
        if (string.IsNullOrWhiteSpace(_activeToken))
            return;

        try
        {
            var bytes = await _services.ApiClient.DownloadShareFileAsync(
                _activeToken,
                fileId,
                _shareAccessToken);

            await using var stream = new MemoryStream(bytes);
            PreviewImage = new Bitmap(stream);
        }
        catch
        {
            PreviewImage = null;
        }
    }

    private static string ExtractToken(string input)
    {
        var value = input.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var shareIndex = Array.FindIndex(segments, s => s.Equals("share", StringComparison.OrdinalIgnoreCase));
            if (shareIndex >= 0 && shareIndex + 1 < segments.Length)
                return segments[shareIndex + 1];
        }

        const string shareMarker = "/share/";
        var markerIndex = value.IndexOf(shareMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            var rest = value[(markerIndex + shareMarker.Length)..];
            // The token ends at the first '/', '?' or '#', so "x/share/abc/y" gives "abc".
            var end = rest.IndexOfAny(['/', '?', '#']);
            return end >= 0 ? rest[..end] : rest;
        }

        return value;
    }

    private static bool IsImageMime(string? mime)
        => !string.IsNullOrWhiteSpace(mime) && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
}

public sealed class ShareFileItemViewModel
{
    public ShareFileItemViewModel(ShareFileItem item)
    {
        Id = item.Id;
        Name = item.Name;
        MimeType = item.MimeType;
        SizeLabel = FormatSize(item.SizeBytes);
        IsImage = IsImageMime(item.MimeType);
        // IsMedia also counts images, so the non-image branch of PreviewSelectedAsync reaches it
        // only for video and audio.
        IsMedia = IsImage
                  || (item.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ?? false)
                  || (item.MimeType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    public string Id { get; }
    public string Name { get; }
    public string? MimeType { get; }
    public string SizeLabel { get; }
    public bool IsImage { get; }
    public bool IsMedia { get; }

    private static bool IsImageMime(string? mime)
        => !string.IsNullOrWhiteSpace(mime) && mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This divides by powers of 1024 and shows at most one decimal place: 500 gives "500 B", 1536
    /// gives "1.5 KB", and 2048 gives "2 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):0.#} GB";
    }
}
