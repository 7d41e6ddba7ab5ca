/*
 * Drives a file browser page: it lists folders and files for the current location from the API
 * into an unfiltered list, narrows that list by the typed text into the bound Items collection,
 * and starts thumbnail loading for what is shown. Navigation pushes and pops breadcrumb segments.
 * Every location, filter, tag or scope change funnels into one serialized loader that folds
 * overlapping requests into a single follow-up pass. Rename, delete, upload, favorites, tags,
 * versions and share links call the API and then reload. Optional host callbacks replace in-page
 * dialogs where supplied, and derived flags are re-announced by hand whenever the values they read
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class FileExplorerViewModel : ViewModelBase
{
    public const string MainVirtualId = "__main__";

    /// <summary>
    /// Shared service bundle: it supplies the API client, pickers, clipboard, layout state,
    /// department context and the signed-in user's permissions used throughout the page.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Optional host callbacks, each null when the host does not provide that screen. The commands
    /// that use them then either fall back to in-page behaviour (versions dialog, direct upload
    /// through the file picker, opening a share link in the browser) or do nothing.
    /// </summary>
    private readonly Action<string>? _openVideoReview;
    private readonly Action<string>? _openAsset;
    private readonly Action<string>? _openVersionHistory;
    private readonly Action<string>? _openUploadStaging;
    private readonly Action<string>? _openShareToken;
    private readonly Action? _openSharedLibrary;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Null both at the Library root and in Main; IsMainView tells the two apart.
    /// </summary>
    [ObservableProperty]
    private string? _currentFolderId;

    [ObservableProperty]
    private string _currentPathLabel = "Library";

    /// <summary>
    /// True while the virtual Main listing is shown. The Library root has this false and
    /// CurrentFolderId null.
    /// </summary>
    [ObservableProperty]
    private bool _isMainView;

    [ObservableProperty]
    private string _newFolderName = string.Empty;

    /// <summary>
    /// Folder type chosen in the new-folder bar. It is reset to the first option after a folder is
    /// created, and it feeds RequiresExportUploadForCreate.
    /// </summary>
    [ObservableProperty]
    private FolderTypeOption _selectedFolderTypeOption;

    [ObservableProperty]
    private bool _showNewFolderBar;

    /// <summary>
    /// Typed name filter. A change refilters the loaded items at once and asks the server again
    /// after the debounce.
    /// </summary>
    [ObservableProperty]
    private string _filterText = string.Empty;

    [ObservableProperty]
    private bool _showRenameDialog;

    [ObservableProperty]
    private string _renameValue = string.Empty;

    [ObservableProperty]
    private string _renameDialogTitle = "Rename";

    [ObservableProperty]
    private bool _showDeleteDialog;

    [ObservableProperty]
    private string _deleteDialogMessage = string.Empty;

    /// <summary>
    /// Fraction from 0 to 1 across all files of one upload batch, not per file.
    /// </summary>
    [ObservableProperty]
    private double _uploadProgress;

    [ObservableProperty]
    private bool _isUploading;

    [ObservableProperty]
    private string _uploadStatus = string.Empty;

    /// <summary>
    /// Page-level notice reused for share, download and upload results, separate from the share
    /// dialog's own status line.
    /// </summary>
    [ObservableProperty]
    private string _shareLinkMessage = string.Empty;

    /// <summary>
    /// The item that the selection flags and the "Selected" commands act on. Each load clears it
    /// because the listed items are replaced.
    /// </summary>
    [ObservableProperty]
    private ExplorerItemViewModel? _selectedItem;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _showVersionsDialog;

    [ObservableProperty]
    private string _versionsFileName = string.Empty;

    [ObservableProperty]
    private bool _isVersionsLoading;

    [ObservableProperty]
    private bool _showTagsDialog;

    [ObservableProperty]
    private string _tagsFileName = string.Empty;

    [ObservableProperty]
    private bool _isTagsLoading;

    /// <summary>
    /// Chosen tag option; a non-empty Id turns on search mode. Changing it reloads unless the Id
    /// equals the tag the shown list was loaded with.
    /// </summary>
    [ObservableProperty]
    private TagFilterOption? _selectedTagFilter;

    /// <summary>
    /// Holds "folder" or "everywhere"; SetSearchScope guards the values and requires an active
    /// department for the latter.
    /// </summary>
    [ObservableProperty]
    private string _searchScope = "folder";

    /// <summary>
    /// Reset to false at the start of each load and set by NoteTruncation after the list request.
    /// </summary>
    [ObservableProperty]
    private bool _isResultTruncated;

    [ObservableProperty]
    private bool _showShareDialog;

    [ObservableProperty]
    private string _shareResourceLabel = string.Empty;

    [ObservableProperty]
    private ShareExpiresOption? _selectedShareExpiresOption;

    [ObservableProperty]
    private string _sharePassword = string.Empty;

    [ObservableProperty]
    private bool _isShareBusy;

    [ObservableProperty]
    private string _shareDialogError = string.Empty;

    [ObservableProperty]
    private string _shareDialogStatus = string.Empty;

    [ObservableProperty]
    private ShareLinkRowViewModel? _selectedShareLink;

    /// <summary>
    /// Filtered view bound to the page, rebuilt by ApplyFilter from _allItems. Each change also
    /// refreshes IsEmpty and StatusText through OnItemsChanged.
    /// </summary>
    public ObservableCollection<ExplorerItemViewModel> Items { get; } = new();

    /// <summary>
    /// Navigation stack whose last entry is the current location. The constructor adds the Library
    /// root first, and GoUpAsync never pops it.
    /// </summary>
    public ObservableCollection<BreadcrumbItemViewModel> Breadcrumbs { get; } = new();

    public ObservableCollection<VersionHistoryItemViewModel> Versions { get; } = new();

    public ObservableCollection<Tag> FileTags { get; } = new();

    public ObservableCollection<Tag> AvailableTags { get; } = new();

    public ObservableCollection<TagFilterOption> TagFilterOptions { get; } = new();

    /// <summary>
    /// Rows for the resource the share dialog is open on. HasShareLinks is re-announced by hand
    /// after each refresh because collection changes do not raise it.
    /// </summary>
    public ObservableCollection<ShareLinkRowViewModel> ShareLinks { get; } = new();

    public bool HasShareLinks => ShareLinks.Count > 0;

    /// <summary>
    /// Expiry choices in hours. OpenShareDialogAsync preselects the 24-hour entry, and
    /// CreateShareLinkAsync sends 24 when nothing is selected.
    /// </summary>
    public IReadOnlyList<ShareExpiresOption> ShareExpiresOptions { get; } = new[]
    {
        new ShareExpiresOption(1, "1 saat"),
        new ShareExpiresOption(5, "5 saat"),
        new ShareExpiresOption(12, "12 saat"),
        new ShareExpiresOption(24, "24 saat"),
    };

    /// <summary>
    /// The first entry is the default and matches the value sent when no option is selected.
    /// Picking "export" makes folder creation require export upload permission.
    /// </summary>
    public IReadOnlyList<FolderTypeOption> FolderTypeOptions { get; } = new[]
    {
        new FolderTypeOption("normal", "Normal"),
        new FolderTypeOption("export", "Export"),
    };

    /// <summary>
    /// Tag catalog for the active department, sorted by name. EnsureAllTagsAsync replaces it, and
    /// it is the source for both the filter options and the tags that can be added.
    /// </summary>
    private List<Tag> _allTags = new();

    /// <summary>
    /// Shared layout state. OnLayoutChanged relays its PropertyChanged, so the layout flags and
    /// card metrics below refresh when the window changes.
    /// </summary>
    public VelteLin.UI.Services.LayoutState Layout => _services.GetLayoutState();

    public bool IsCompactLayout => Layout.IsCompact;

    public bool IsWideLayout => Layout.IsWide;

    /// <summary>
    /// The drop hint is shown only on wide layouts.
    /// </summary>
    public bool ShowDropHint => Layout.IsWide;

    // ---- View layout ------------------------------------------------------

    /// <summary>"small" | "grid" | "medium" | "list".</summary>
    [ObservableProperty]
    private string _viewLayout = "grid";

    /// <summary>
    /// Unknown layout names are ignored, so ViewLayout only ever holds one of the four values that
    /// the card metrics switch on.
    /// </summary>
    [RelayCommand]
    private void SetViewLayout(string? layout)
    {
        if (layout is "small" or "grid" or "medium" or "list")
            ViewLayout = layout;
    }

    [RelayCommand]
    private void SelectItem(ExplorerItemViewModel? item)
    {
        SelectedItem = item;
    }

    /// <summary>
    /// Every layout-dependent property is computed, so each one must be re-announced here, or
    /// bindings would keep the old tile size and column count.
    /// </summary>
    partial void OnViewLayoutChanged(string value)
    {
        OnPropertyChanged(nameof(IsSmallView));
        OnPropertyChanged(nameof(IsGridView));
        OnPropertyChanged(nameof(IsMediumView));
        OnPropertyChanged(nameof(IsListView));
        OnPropertyChanged(nameof(IsCardView));
        OnPropertyChanged(nameof(GridColumns));
        NotifyCardMetrics();
    }

    // ---- Square card grid -------------------------------------------------

    /// <summary>
    /// Card tile size. Grid/Small/Medium use square tiles; List is not used here.
    /// The tile grows to fill its column but never drops below the layout's minimum.
    /// </summary>
    public double CardSize
    {
        get
        {
            var columns = GridColumns;
            // The 8-pixel reduction and the 120 floor match GridColumns, so both divide the same
            // width. Example for grid at width 1000: columns = floor(992 / 180) = 5, fitted =
            // floor(992 / 5) - 12 = 198 - 12 = 186, which is above the grid minimum of 140. Tiles
            // are then 186 wide and CardHeight is 186 + 32 = 218.
            var fitted = Math.Floor(Math.Max(120, EffectiveFilesWidth - 8) / columns) - CardGap;
            // Per-layout floor. When the columns are narrow the minimum wins, and tiles can then
            // be wider than their share of the width.
            var minimum = ViewLayout switch
            {
                "small" => 110,
                "medium" => 180,
                _ => 140,
            };
            return Math.Max(minimum, fitted);
        }
    }

    /// <summary>Full tile height (thumbnail square + caption).</summary>
    public double CardHeight => CardSize + (ViewLayout switch
    {
        "small" => 28,
        "medium" => 36,
        _ => 32,
    });

    /// <summary>
    /// Same value as CardHeight, exposed under a second name for bindings.
    /// </summary>
    public double CardMinHeight => CardHeight;

    /// <summary>
    /// Icon size per layout: 32 for small, 56 for medium, and 44 for grid or any other value.
    /// </summary>
    public double CardIconSize => ViewLayout switch
    {
        "small" => 32,
        "medium" => 56,
        _ => 44,
    };

    /// <summary>How many tiles fit per row for the current window width. At least 1
    /// so a very narrow window still shows a usable one-per-row layout.</summary>
    public int GridColumns
    {
        get
        {
            // Nominal cell width that decides only the column count; the drawn tile width comes
            // from CardSize.
            var cellWidth = ViewLayout switch
            {
                "small" => 140.0,
                "medium" => 212.0,
                _ => 180.0,
            };

            // Example for small at width 200: max(120, 192) / 140 = 1.37, floored to 1. At width
            // 100 the 120 floor gives 120 / 140 = 0, which the next line lifts to 1.
            var columns = (int)Math.Floor(Math.Max(120, EffectiveFilesWidth - 8) / cellWidth);
            return Math.Max(1, columns);
        }
    }

    /// <summary>Updated by the view when the Files column width changes.</summary>
    [ObservableProperty]
    private double _viewportWidth;

    /// <summary>Space between tiles.</summary>
    private const double CardGap = 12;
    /// <summary>
    /// Page size for every list request. NoteTruncation and TruncationText both read it.
    /// </summary>
    private const int SearchLimit = 200;

    /// <summary>
    /// Called by the view with the Files column width. Non-positive widths and changes under one
    /// pixel are ignored, so layout jitter does not re-announce every card metric.
    /// </summary>
    public void UpdateViewportWidth(double width)
    {
        if (width <= 0 || Math.Abs(width - ViewportWidth) < 1)
            return;
        ViewportWidth = width;
        OnPropertyChanged(nameof(GridColumns));
        NotifyCardMetrics();
    }

    /// <summary>
    /// CardSize, CardHeight, CardMinHeight and CardIconSize are computed, so all four are
    /// re-announced together whenever the width or the layout changes.
    /// </summary>
    private void NotifyCardMetrics()
    {
        OnPropertyChanged(nameof(CardSize));
        OnPropertyChanged(nameof(CardHeight));
        OnPropertyChanged(nameof(CardMinHeight));
        OnPropertyChanged(nameof(CardIconSize));
    }

    /// <summary>
    /// Picks the width the card grid divides: the measured viewport once the view has reported one,
    /// otherwise the window width minus a fixed allowance (48 compact, 560 otherwise), otherwise a
    /// fixed guess. With no viewport, a 1400-wide non-compact window gives max(280, 840) = 840, and
    /// a compact width of 400 gives max(280, 352) = 352.
    /// </summary>
    private double EffectiveFilesWidth
    {
        get
        {
            if (ViewportWidth > 1)
                return ViewportWidth;
            if (Layout.Width > 1)
                return Math.Max(280, Layout.Width - (Layout.IsCompact ? 48 : 560));
            return Layout.IsCompact ? 360 : 900;
        }
    }

    /// <summary>
    /// RebuildTagCollections re-announces these two after it changes the tag lists.
    /// </summary>
    public bool HasFileTags => FileTags.Count > 0;

    public bool HasAvailableTags => AvailableTags.Count > 0;

    // ---- Derived --------------------------------------------------------

    private string? _renameFolderId;
    /// <summary>
    /// Together with _renameFolderId and the delete pair, this is dialog state. The Begin methods
    /// set exactly one id of each pair, which tells the Confirm methods which API to call.
    /// </summary>
    private string? _renameFileId;
    private string? _deleteFolderId;
    private string? _deleteFileId;
    /// <summary>
    /// The versions and tags dialogs remember their file and whether anything changed. Closing a
    /// dialog reloads the page only when its flag is set.
    /// </summary>
    private string? _versionsFileId;
    private bool _versionsChanged;
    private string? _tagsFileId;
    private bool _tagsChanged;
    /// <summary>
    /// Resource the share dialog targets. Both values must be non-blank before links are listed or
    /// created, and CloseShareDialog clears them.
    /// </summary>
    private string? _shareResourceType;
    private string? _shareResourceId;

    /// <summary>
    /// Reads IsLoading, so a list that is empty during a load is not reported as empty. It is
    /// re-announced by OnItemsChanged and at the end of each load.
    /// </summary>
    public bool IsEmpty => !IsLoading && Items.Count == 0;

    public string? ActiveTagId => SelectedTagFilter?.Id;

    /// <summary>
    /// IsNullOrEmpty means an option whose Id is null or empty counts as no tag filter.
    /// </summary>
    public bool IsTagFilterActive => !string.IsNullOrEmpty(ActiveTagId);

    // ---- Search scope (search mode) ----------------------------------------

    public bool IsEverywhereScope => string.Equals(SearchScope, "everywhere", StringComparison.Ordinal);

    /// <summary>
    /// Any scope value other than "everywhere" counts as folder scope.
    /// </summary>
    public bool IsFolderScope => !IsEverywhereScope;

    /// <summary>Search mode: a tag and/or "everywhere" scope is active.</summary>
    public bool IsSearchMode => IsTagFilterActive || IsEverywhereScope;

    /// <summary>A search mode or a typed name filter is active.</summary>
    public bool HasActiveFilter => IsSearchMode || !string.IsNullOrWhiteSpace(FilterText);

    /// <summary>The typed text as it's sent to the API, or null for none.</summary>
    private string? SearchQuery => string.IsNullOrWhiteSpace(FilterText) ? null : FilterText.Trim();

    /// <summary>"Everywhere" is offered only when a department is active — it's the scope enforcer.</summary>
    public bool CanSearchEverywhere =>
        !string.IsNullOrWhiteSpace(_services.DepartmentContext.ActiveDepartmentId);

    public string TruncationText => $"Showing the first {SearchLimit} results — narrow the filter";

    /// <summary>
    /// The derived filter flags are re-announced first. A null selection never reloads. Otherwise
    /// the reload is skipped when the Id equals _loadedTagId, which LoadOnceAsync sets before its
    /// requests, so a reselection made during a load does not start another one.
    /// </summary>
    partial void OnSelectedTagFilterChanged(TagFilterOption? value)
    {
        OnPropertyChanged(nameof(ActiveTagId));
        OnPropertyChanged(nameof(IsTagFilterActive));
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(EmptyStateText));
        if (value is null || value.Id == _loadedTagId)
            return;
        _ = LoadCurrentAsync();
    }

    /// <summary>
    /// Same pattern as the tag handler: the reload is skipped when the scope matches what the shown
    /// list was loaded with.
    /// </summary>
    partial void OnSearchScopeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFolderScope));
        OnPropertyChanged(nameof(IsEverywhereScope));
        OnPropertyChanged(nameof(IsSearchMode));
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(EmptyStateText));
        if (value == _loadedScope)
            return;
        _ = LoadCurrentAsync();
    }

    /// <summary>
    /// Values other than "folder" and "everywhere" are ignored. Choosing everywhere without an
    /// active department shows an error and leaves the scope unchanged.
    /// </summary>
    [RelayCommand]
    private void SetSearchScope(string? scope)
    {
        if (scope is not ("folder" or "everywhere"))
            return;
        if (scope == "everywhere" && !CanSearchEverywhere)
        {
            ErrorMessage = "Pick a department before searching all folders.";
            return;
        }

        SearchScope = scope;
    }

    /// <summary>What LoadOnceAsync last listed — the tag/scope/query the loaded items
    /// belong to, so change handlers skip reloads for what is already shown.</summary>
    private string? _loadedTagId;
    /// <summary>
    /// _loadedQuery holds the trimmed query or null and is what DebounceSearchReload compares
    /// against. _loadedScope starts as "folder" to match the initial SearchScope.
    /// </summary>
    private string? _loadedQuery;
    private string _loadedScope = "folder";

    /// <summary>
    /// Reentrancy guard for LoadCurrentAsync. These are plain fields without locking; the debounced
    /// reload is posted onto the UI thread before it calls the loader, just like the commands.
    /// </summary>
    private bool _isLoadRunning;
    private bool _reloadRequested;

    /// <summary>
    /// Each reset below can trigger its own reload through the change handlers, and all of those
    /// fold into the running loader. The debounce timer started by clearing FilterText is cancelled
    /// because the final explicit load already covers the cleared text. The "All" option is found
    /// as the one with a null Id, falling back to TagFilterOption.All.
    /// </summary>
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        if (!HasActiveFilter)
            return;
        FilterText = string.Empty;
        SearchScope = "folder";
        SelectedTagFilter = TagFilterOptions.FirstOrDefault(o => o.Id is null) ?? TagFilterOption.All;
        _searchDebounceCts?.Cancel();
        await LoadCurrentAsync();
    }

    /// <summary>Everything the current page lists, unfiltered.</summary>
    private List<ExplorerItemViewModel> _allItems = new();

    public bool IsSmallView => ViewLayout == "small";
    public bool IsGridView => ViewLayout == "grid";
    public bool IsMediumView => ViewLayout == "medium";
    public bool IsListView => ViewLayout == "list";
    /// <summary>Any layout except list renders tiles; false only for the list layout.</summary>
    public bool IsCardView => !IsListView;

    /// <summary>Refuses anything that isn't a recognized video — even if a caller
    /// bypasses the disabled button state — and answers inline.</summary>
    [RelayCommand]
    private void ReviewVideo(AppFile? file)
    {
        if (file is null)
            return;
        if (!ExplorerItemViewModel.IsVideoFile(file))
        {
            ErrorMessage = "Select a video file to review.";
            return;
        }

        // Does nothing when no review callback was supplied.
        _openVideoReview?.Invoke(file.Id);
    }

    /// <summary>
    /// Images and videos open in the in-page media viewer, with the visible media items as siblings
    /// so it can step through them. Other files go to the host's asset callback, or nowhere when
    /// none was given.
    /// </summary>
    [RelayCommand]
    private void OpenAsset(AppFile? file)
    {
        if (file is null)
            return;
        if (AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file))
        {
            MediaViewer.Open(GetCurrentMediaFiles().ToList(), file.Id);
            return;
        }

        _openAsset?.Invoke(file.Id);
    }

    [RelayCommand]
    private void OpenSelectedAsset()
    {
        if (SelectedItem?.File is not null)
            OpenAsset(SelectedItem.File);
    }

    /// <summary>
    /// A selected file is preferred over a folder; with neither selected, nothing opens.
    /// </summary>
    [RelayCommand]
    private async Task ShareSelectedAsync()
    {
        if (SelectedItem?.File is not null)
            await OpenShareDialogAsync("file", SelectedItem.File.Id, SelectedItem.File.Name);
        else if (SelectedItem?.Folder is not null)
            await OpenShareDialogAsync("folder", SelectedItem.Folder.Id, SelectedItem.Folder.Name);
    }

    /// <summary>
    /// Resets everything the dialog showed, including the typed password and the target resource,
    /// so the next OpenShareDialogAsync starts clean.
    /// </summary>
    [RelayCommand]
    private void CloseShareDialog()
    {
        ShowShareDialog = false;
        ShareDialogError = string.Empty;
        ShareDialogStatus = string.Empty;
        SharePassword = string.Empty;
        ShareLinks.Clear();
        SelectedShareLink = null;
        _shareResourceType = null;
        _shareResourceId = null;
    }

    /// <summary>
    /// Ignored while another share action runs or when no resource is set. The password is sent
    /// trimmed, or as null when blank. On success the password field is cleared, the new link is
    /// copied and the list is refreshed. On failure the password stays and the error shows inside
    /// the dialog.
    /// </summary>
    [RelayCommand]
    private async Task CreateShareLinkAsync()
    {
        if (IsShareBusy || string.IsNullOrWhiteSpace(_shareResourceType) || string.IsNullOrWhiteSpace(_shareResourceId))
            return;

        IsShareBusy = true;
        ShareDialogError = string.Empty;
        ShareDialogStatus = string.Empty;
        try
        {
            var created = await _services.ApiClient.CreateShareLinkAsync(new CreateShareLinkRequest
            {
                ResourceType = _shareResourceType,
                ResourceId = _shareResourceId,
                ExpiresHours = SelectedShareExpiresOption?.Hours ?? 24,
                Password = string.IsNullOrWhiteSpace(SharePassword) ? null : SharePassword.Trim(),
            }, CancellationToken.None);
            SharePassword = string.Empty;
            var url = BuildPublicShareUrl(created.Token);
            // ExpiresAt is printed with its default string formatting.
            ShareLinkMessage = $"Link created (expires {created.ExpiresAt})";
            await CopyTextAsync(url);
            ShareDialogStatus = "Link created and copied.";
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            ShareDialogError = ex.Message;
        }
        finally
        {
            IsShareBusy = false;
        }
    }

    /// <summary>
    /// Copies the row's full public URL rather than the bare token.
    /// </summary>
    [RelayCommand]
    private async Task CopyShareTokenAsync(ShareLinkRowViewModel? row)
    {
        if (row is null)
            return;
        await CopyTextAsync(row.PublicUrl);
        ShareDialogStatus = "Link copied.";
    }

    [RelayCommand]
    private async Task OpenShareTokenAsync(ShareLinkRowViewModel? row)
    {
        if (row is null)
            return;
        // The dialog is closed before the link is opened, and this also clears its resource. A
        // host that shows share links itself gets the token; otherwise the browser opens the link.
        CloseShareDialog();
        if (_openShareToken is not null)
        {
            _openShareToken(row.Token);
            return;
        }
        await _services.UriLauncher.OpenAsync(new Uri(row.PublicUrl));
    }

    /// <summary>
    /// Adds 24 hours per call, regardless of the dialog's selected expiry option, then reloads the
    /// rows so the new expiry shows.
    /// </summary>
    [RelayCommand]
    private async Task ExtendShareLinkAsync(ShareLinkRowViewModel? row)
    {
        if (row is null || IsShareBusy)
            return;
        IsShareBusy = true;
        ShareDialogError = string.Empty;
        try
        {
            await _services.ApiClient.ExtendShareLinkAsync(row.Token, 24);
            ShareDialogStatus = "Link extended by 24 hours.";
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            ShareDialogError = ex.Message;
        }
        finally
        {
            IsShareBusy = false;
        }
    }

    /// <summary>
    /// After a successful revoke, the list is reloaded from the server rather than the row being
    /// removed locally.
    /// </summary>
    [RelayCommand]
    private async Task RevokeShareLinkAsync(ShareLinkRowViewModel? row)
    {
        if (row is null || IsShareBusy)
            return;
        IsShareBusy = true;
        ShareDialogError = string.Empty;
        try
        {
            await _services.ApiClient.RevokeShareLinkAsync(row.Token);
            ShareDialogStatus = "Link revoked.";
            await RefreshShareLinksAsync();
        }
        catch (Exception ex)
        {
            ShareDialogError = ex.Message;
        }
        finally
        {
            IsShareBusy = false;
        }
    }

    /// <summary>
    /// Prepares the dialog for one resource: it clears messages and the password and preselects 24
    /// hours, or the last option if no 24-hour entry exists. It then records the target, shows the
    /// dialog and loads the existing links.
    /// </summary>
    private async Task OpenShareDialogAsync(string resourceType, string resourceId, string name)
    {
        ErrorMessage = string.Empty;
        ShareLinkMessage = string.Empty;
        ShareDialogError = string.Empty;
        ShareDialogStatus = string.Empty;
        SharePassword = string.Empty;
        SelectedShareExpiresOption = ShareExpiresOptions.FirstOrDefault(option => option.Hours == 24)
                                       ?? ShareExpiresOptions[^1];
        _shareResourceType = resourceType;
        _shareResourceId = resourceId;
        // Example label: resource type "folder" and name Reports give "folder: Reports".
        ShareResourceLabel = $"{resourceType}: {name}";
        ShowShareDialog = true;
        await RefreshShareLinksAsync();
    }

    /// <summary>
    /// The list is emptied before the request, so links of a previously targeted resource never
    /// show. A failure leaves the list empty and puts the message in the dialog.
    /// </summary>
    private async Task RefreshShareLinksAsync()
    {
        ShareLinks.Clear();
        OnPropertyChanged(nameof(HasShareLinks));
        if (string.IsNullOrWhiteSpace(_shareResourceType) || string.IsNullOrWhiteSpace(_shareResourceId))
            return;
        try
        {
            var links = await _services.ApiClient.ListShareLinksAsync(_shareResourceType, _shareResourceId);
            foreach (var link in links)
                ShareLinks.Add(new ShareLinkRowViewModel(link, BuildPublicShareUrl(link.Token)));
        }
        catch (Exception ex)
        {
            ShareDialogError = ex.Message;
        }
        finally
        {
            OnPropertyChanged(nameof(HasShareLinks));
        }
    }

    private async Task CopyTextAsync(string text)
    {
        await _services.Clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Uses the public web base configured in the app settings.
    /// </summary>
    private string BuildPublicShareUrl(string token) =>
        BuildPublicShareUrl(_services.AppSettings.PublicWebBaseUrl, token);

    /// <summary>
    /// Static and internal, so it can be called without a view model instance. A blank base falls
    /// back to a fixed built-in one; otherwise surrounding whitespace and trailing slashes are
    /// removed. The token is escaped, so token "a b" with base "site/" yields "site/share/a%20b".
    /// </summary>
    internal static string BuildPublicShareUrl(string publicWebBaseUrl, string token)
    {
        var baseUrl = string.IsNullOrWhiteSpace(publicWebBaseUrl)
            ? "https://share.example"
            : publicWebBaseUrl.Trim().TrimEnd('/');
        return $"{baseUrl}/share/{Uri.EscapeDataString(token)}";
    }

    [RelayCommand]
    private async Task DownloadSelectedAsync()
    {
        if (SelectedItem?.File is not null)
            await DownloadFileAsync(SelectedItem.File);
    }

    /// <summary>
    /// Asks for a save location first. A cancelled picker, or a result without a write delegate,
    /// ends here with no request. The whole file is downloaded into memory before the destination
    /// is opened, so a failed download writes nothing.
    /// </summary>
    [RelayCommand]
    private async Task DownloadFileAsync(AppFile? file)
    {
        if (file is null)
            return;

        var saveFile = await _services.FilePicker.SaveFileAsync(new FileSavePickRequest
        {
            SuggestedFileName = file.Name,
        });
        if (saveFile?.OpenWriteAsync is null)
            return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            var bytes = await _services.ApiClient.DownloadFileAsync(file.Id);
            await using var destination = await saveFile.OpenWriteAsync(CancellationToken.None);
            await destination.WriteAsync(bytes);
            ShareLinkMessage = $"Saved {file.Name}";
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
    /// Calls add or remove depending on the file's current flag, then mirrors the new flag on the
    /// file and the row. At the Library root (no folder, not Main), favorites are part of the
    /// listing, so the page reloads to add or drop the row. Elsewhere only the selection labels are
    /// re-announced.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteSelectedAsync()
    {
        if (SelectedItem?.File is null)
            return;

        ErrorMessage = string.Empty;
        try
        {
            var file = SelectedItem.File;
            if (file.IsFavorite)
            {
                await _services.ApiClient.RemoveFileFavoriteAsync(file.Id);
                file.IsFavorite = false;
            }
            else
            {
                await _services.ApiClient.AddFileFavoriteAsync(file.Id);
                file.IsFavorite = true;
            }
            SelectedItem.IsFavorite = file.IsFavorite;
            if (CurrentFolderId is null && !IsMainView)
                await LoadCurrentAsync();
            else
            {
                OnPropertyChanged(nameof(SelectedIsFavorite));
                OnPropertyChanged(nameof(FavoriteLabel));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Prefers the host's version history screen; without it, the in-page versions dialog opens.
    /// </summary>
    [RelayCommand]
    private Task OpenVersionsSelectedAsync()
    {
        if (SelectedItem?.File is null)
            return Task.CompletedTask;
        if (_openVersionHistory is { } openVersionHistory)
        {
            openVersionHistory(SelectedItem.File.Id);
            return Task.CompletedTask;
        }

        return OpenVersionsDialogAsync(SelectedItem.File);
    }

    /// <summary>
    /// Shows the dialog in a loading state before the request. If listing fails, the dialog is
    /// hidden again and the error moves to the page.
    /// </summary>
    private async Task OpenVersionsDialogAsync(AppFile file)
    {
        _versionsFileId = file.Id;
        VersionsFileName = file.Name;
        _versionsChanged = false;
        Versions.Clear();
        ShowVersionsDialog = true;
        IsVersionsLoading = true;

        ErrorMessage = string.Empty;
        try
        {
            var list = await _services.ApiClient.ListFileVersionsAsync(_versionsFileId);
            foreach (var version in list)
                Versions.Add(VersionHistoryItemViewModel.From(version));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            ShowVersionsDialog = false;
        }
        finally
        {
            IsVersionsLoading = false;
        }
    }

    /// <summary>
    /// The change flag is read before the reset because the reset clears it. The page reloads only
    /// when a new version was uploaded while the dialog was open.
    /// </summary>
    [RelayCommand]
    private async Task CloseVersionsAsync()
    {
        var changed = _versionsChanged;
        ShowVersionsDialog = false;
        Versions.Clear();
        _versionsFileId = null;
        VersionsFileName = string.Empty;
        _versionsChanged = false;
        if (changed)
            await LoadCurrentAsync();
    }

    /// <summary>
    /// The tag catalog is refreshed before the file is fetched, because RebuildTagCollections
    /// computes the addable tags from _allTags. A failure hides the dialog and shows the error on
    /// the page.
    /// </summary>
    [RelayCommand]
    private async Task OpenTagsSelectedAsync()
    {
        if (SelectedItem?.File is null)
            return;

        _tagsFileId = SelectedItem.File.Id;
        TagsFileName = SelectedItem.File.Name;
        _tagsChanged = false;
        FileTags.Clear();
        AvailableTags.Clear();
        ShowTagsDialog = true;
        IsTagsLoading = true;

        ErrorMessage = string.Empty;
        try
        {
            await EnsureAllTagsAsync();
            var file = await _services.ApiClient.GetFileAsync(_tagsFileId);
            RebuildTagCollections(file.Tags);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            ShowTagsDialog = false;
        }
        finally
        {
            IsTagsLoading = false;
        }
    }

    /// <summary>
    /// Mirrors CloseVersionsAsync: the page reloads only if a tag was added or removed while the
    /// dialog was open.
    /// </summary>
    [RelayCommand]
    private async Task CloseTagsAsync()
    {
        var changed = _tagsChanged;
        ShowTagsDialog = false;
        FileTags.Clear();
        AvailableTags.Clear();
        _tagsFileId = null;
        TagsFileName = string.Empty;
        _tagsChanged = false;
        if (changed)
            await LoadCurrentAsync();
    }

    /// <summary>
    /// Adds the tag, marks the dialog as changed and rebuilds both lists from the file as the
    /// server now returns it. An HTTP failure also refreshes the catalog and the file; other
    /// failures only report.
    /// </summary>
    [RelayCommand]
    private async Task AddFileTagAsync(Tag? tag)
    {
        if (tag is null || string.IsNullOrWhiteSpace(_tagsFileId))
            return;

        IsTagsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.AddFileTagAsync(_tagsFileId, tag.Id);
            _tagsChanged = true;
            var file = await _services.ApiClient.GetFileAsync(_tagsFileId);
            RebuildTagCollections(file.Tags);
        }
        catch (HttpRequestException ex)
        {
            // Reload the server truth so the dialog shows what is actually attached.
            ErrorMessage = ex.Message;
            // A failure of this refresh is ignored, so the original error message stays visible.
            try
            {
                await EnsureAllTagsAsync();
                var file = await _services.ApiClient.GetFileAsync(_tagsFileId);
                RebuildTagCollections(file.Tags);
            }
            catch (Exception)
            {
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsTagsLoading = false;
        }
    }

    /// <summary>
    /// Unlike adding, a failed removal leaves the lists as they were without refreshing them.
    /// </summary>
    [RelayCommand]
    private async Task RemoveFileTagAsync(Tag? tag)
    {
        if (tag is null || string.IsNullOrWhiteSpace(_tagsFileId))
            return;

        IsTagsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.RemoveFileTagAsync(_tagsFileId, tag.Id);
            _tagsChanged = true;
            var file = await _services.ApiClient.GetFileAsync(_tagsFileId);
            RebuildTagCollections(file.Tags);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsTagsLoading = false;
        }
    }

    /// <summary>
    /// Example: with catalog A, B, C and the file tagged B, FileTags becomes [B] and AvailableTags
    /// [A, C]. Matching is by Id with ordinal comparison, and the available tags keep the catalog's
    /// name order.
    /// </summary>
    private void RebuildTagCollections(IEnumerable<Tag> fileTags)
    {
        var attached = fileTags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        FileTags.Clear();
        foreach (var tag in attached)
            FileTags.Add(tag);

        var attachedIds = attached.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        AvailableTags.Clear();
        foreach (var tag in _allTags.Where(t => !attachedIds.Contains(t.Id)))
            AvailableTags.Add(tag);

        OnPropertyChanged(nameof(HasFileTags));
        OnPropertyChanged(nameof(HasAvailableTags));
    }

    /// <summary>
    /// Loads the catalog for the active department and rebuilds the filter options. Exceptions
    /// propagate: LoadOnceAsync swallows them, and the tags dialog reports them.
    /// </summary>
    private async Task EnsureAllTagsAsync()
    {
        var tags = await _services.ApiClient.ListTagsAsync(_services.DepartmentContext.ActiveDepartmentId);
        _allTags = tags.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        SyncTagFilterOptions();
    }

    /// <summary>
    /// Updates TagFilterOptions in place instead of replacing it: extra tail entries are removed,
    /// changed positions are replaced and new ones appended. Example: [All, A, B, C] with new
    /// catalog A, C loses index 3 and gets index 2 replaced with C. The previous selection is then
    /// restored by Id, or set to All when its tag is gone. That assignment can trigger a reload
    /// through OnSelectedTagFilterChanged.
    /// </summary>
    private void SyncTagFilterOptions()
    {
        var previousId = SelectedTagFilter?.Id;
        var next = new List<TagFilterOption> { TagFilterOption.All };
        next.AddRange(_allTags.Select(t => new TagFilterOption(t.Id, t.Name)));

        for (var i = TagFilterOptions.Count - 1; i >= next.Count; i--)
            TagFilterOptions.RemoveAt(i);

        for (var i = 0; i < next.Count; i++)
        {
            if (i >= TagFilterOptions.Count)
                TagFilterOptions.Add(next[i]);
            else if (!TagFilterOptions[i].Equals(next[i]))
                TagFilterOptions[i] = next[i];
        }

        SelectedTagFilter = TagFilterOptions.FirstOrDefault(o => o.Id == previousId) ?? TagFilterOption.All;
    }

    /// <summary>
    /// Works on the file the versions dialog is open for and does nothing when there is none. A
    /// picked file without a local path is first copied into the temp folder under its own name,
    /// because the replace call takes a path. After a successful upload the version list is
    /// reloaded and the dialog is marked changed, so closing it reloads the page.
    /// </summary>
    [RelayCommand]
    private async Task UploadNewVersionAsync()
    {
        if (string.IsNullOrWhiteSpace(_versionsFileId))
            return;

        var files = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = false,
            Title = "Upload new version",
        });
        if (files.Count == 0)
            return;

        var picked = files[0];
        var localPath = picked.LocalPath;
        if (string.IsNullOrWhiteSpace(localPath))
        {
            var temp = Path.Combine(Path.GetTempPath(), picked.Name);
            await using var source = await picked.OpenReadAsync(CancellationToken.None);
            await using var destination = File.Create(temp);
            await source.CopyToAsync(destination);
            localPath = temp;
        }

        IsVersionsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.ReplaceFileContentAsync(_versionsFileId, localPath);
            Versions.Clear();
            foreach (var version in await _services.ApiClient.ListFileVersionsAsync(_versionsFileId))
                Versions.Add(VersionHistoryItemViewModel.From(version));
            _versionsChanged = true;
            ShareLinkMessage = "New version uploaded.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsVersionsLoading = false;
        }
    }

    // ---- Reference ----------------------------------------------------

    public VelteLin.UI.ViewModels.Components.FileReferenceViewModel References =>
        _references ??= new VelteLin.UI.ViewModels.Components.FileReferenceViewModel(_services.ApiClient);

    /// <summary>
    /// Created on the first access of References and kept for the view model's lifetime.
    /// </summary>
    private VelteLin.UI.ViewModels.Components.FileReferenceViewModel? _references;

    [RelayCommand]
    private async Task CreateReferenceAsync()
    {
        if (SelectedItem?.File is { } file)
            await References.OpenAsync(file);
    }

    /// <summary>
    /// The overlay view models are created once in the constructor.
    /// </summary>
    public MediaViewerOverlayViewModel MediaViewer { get; }

    public ActivityLogsOverlayViewModel ActivityLogs { get; }

    public FileDetailOverlayViewModel FileDetail { get; }

    public FolderPermissionsOverlayViewModel FolderPermissions { get; }

    public SyncSetupOverlayViewModel SyncSetup { get; }

    /// <summary>
    /// Reads Items rather than _allItems, so the media viewer steps only through what the current
    /// filter shows, in listing order.
    /// </summary>
    private IEnumerable<AppFile> GetCurrentMediaFiles()
    {
        return Items
            .Where(i => i.Kind == ExplorerItemKind.File && i.File is not null)
            .Select(i => i.File!)
            .Where(file => AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file));
    }

    [RelayCommand]
    private void OpenMediaViewer(AppFile? file)
    {
        if (file is null)
            return;
        MediaViewer.Open(GetCurrentMediaFiles().ToList(), file.Id);
    }

    [RelayCommand]
    private void OpenMediaViewerSelected()
    {
        if (SelectedItem?.File is not null)
            OpenMediaViewer(SelectedItem.File);
    }

    /// <summary>
    /// Files take precedence over folders; with neither selected, nothing opens.
    /// </summary>
    [RelayCommand]
    private async Task OpenActivityLogsSelectedAsync()
    {
        if (SelectedItem?.File is not null)
            await ActivityLogs.OpenForFileAsync(SelectedItem.File.Id, SelectedItem.File.Name);
        else if (SelectedItem?.Folder is not null)
            await ActivityLogs.OpenForFolderAsync(SelectedItem.Folder.Id, SelectedItem.Folder.Name);
    }

    [RelayCommand]
    private async Task OpenFileDetailSelectedAsync()
    {
        if (SelectedItem?.File is null)
            return;
        await FileDetail.OpenAsync(SelectedItem.File.Id);
    }

    /// <summary>
    /// Passes false as the second argument, while OpenFolderSharingSelectedAsync passes true; both
    /// open the same overlay.
    /// </summary>
    [RelayCommand]
    private async Task OpenFolderPermissionsSelectedAsync()
    {
        if (SelectedItem?.Folder is null)
            return;
        await FolderPermissions.OpenAsync(SelectedItem.Folder, false);
    }

    [RelayCommand]
    private async Task OpenFolderSharingSelectedAsync()
    {
        if (SelectedItem?.Folder is not null)
            await FolderPermissions.OpenAsync(SelectedItem.Folder, true);
    }

    /// <summary>
    /// Opens even with nothing selected, passing a null label. A folder's name is preferred over a
    /// file's.
    /// </summary>
    [RelayCommand]
    private void OpenSyncSetupSelected()
    {
        var label = SelectedItem?.Folder?.Name ?? SelectedItem?.File?.Name;
        SyncSetup.Open(label);
    }

    /// <summary>
    /// Works only for a file that is a reference and lives in a folder. The reference is looked up
    /// by Id among that folder's references. A missing current version or a locked reference stops
    /// without changes; otherwise the reference moves to its current version and the page reloads.
    /// </summary>
    [RelayCommand]
    private async Task UpdateReferenceAsync()
    {
        var file = SelectedItem?.File;
        if (file?.ReferenceId is null || file.FolderId is null)
            return;

        try
        {
            var reference = (await _services.ApiClient.GetFolderFileReferencesAsync(file.FolderId))
                .FirstOrDefault(r => r.Id == file.ReferenceId);
            if (reference?.CurrentVersionId is null || reference.Locked)
                return;
            await _services.ApiClient.UpdateFileReferenceAsync(reference.Id, reference.CurrentVersionId);
            await LoadCurrentAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Re-announced whenever SelectedItem changes.
    /// </summary>
    public bool CanUpdateReference =>
        SelectedItem?.File is { } f && f.IsReference && !f.ReferenceLocked && f.UpdateAvailable;

    public bool CanOpenSyncSetup => SelectedItem?.Folder is not null;

    /// <summary>
    /// Requires the overlay's permission flag, a selected folder item, and that folder being a
    /// library folder.
    /// </summary>
    public bool CanManageFolderPermissions =>
        FolderPermissions.CanManagePermissions && SelectedIsFolder &&
        SelectedItem?.Folder?.IsLibraryFolder == true;

    /// <summary>
    /// The client-side filter runs on every keystroke; the server reload waits for the debounce.
    /// </summary>
    partial void OnFilterTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(EmptyStateText));
        ApplyFilter();
        DebounceSearchReload();
    }

    /// <summary>Pause between the last inserted character and the server round trip.</summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Pending debounce for the next search reload. Each keystroke replaces it, and
    /// ClearFiltersAsync cancels it.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCts;

    /// <summary>
    /// Re-asks the server for search results after a short typing pause. The client-side
    /// ApplyFilter stays instant in between; this upgrades the result to "every match"
    /// for anything the loaded page didn't contain.
    /// </summary>
    private void DebounceSearchReload()
    {
        // Each keystroke cancels and disposes the previous timer, so typing "abc" quickly reloads
        // once, about 250 ms after the c.
        _searchDebounceCts?.Cancel();
        _searchDebounceCts?.Dispose();
        _searchDebounceCts = null;

        // No timer is started when the trimmed query equals what is loaded, for example after
        // adding a trailing space.
        if (SearchQuery == _loadedQuery)
            return;

        var cts = new CancellationTokenSource();
        _searchDebounceCts = cts;
        // The delay runs on the thread pool, and the load is posted back to the UI thread, where
        // the loader's fields are used.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SearchDebounce, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // A newer keystroke can cancel this timer after the delay ends but before the
                // dispatch runs, so cancellation is checked again here.
                if (cts.IsCancellationRequested)
                    return;
                await LoadCurrentAsync();
            });
        });
    }

    /// <summary>
    /// Every selection-dependent flag is computed, so all of them are re-announced here. Any new
    /// flag that reads SelectedItem needs a line in this list too.
    /// </summary>
    partial void OnSelectedItemChanged(ExplorerItemViewModel? value)
    {
        OnPropertyChanged(nameof(CanUpdateReference));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectedIsFolderLike));
        OnPropertyChanged(nameof(SelectedIsFolder));
        OnPropertyChanged(nameof(SelectedIsFile));
        OnPropertyChanged(nameof(SelectedIsSourceFile));
        OnPropertyChanged(nameof(SelectedHasActivity));
        OnPropertyChanged(nameof(SelectedIsVideo));
        OnPropertyChanged(nameof(SelectedCanMutate));
        OnPropertyChanged(nameof(SelectedIsFavorite));
        OnPropertyChanged(nameof(SelectedCanShare));
        OnPropertyChanged(nameof(CanManageFolderPermissions));
        OnPropertyChanged(nameof(CanRenameSelection));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(FavoriteLabel));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>Server references cannot be renamed or deleted as regular entries.</summary>
    public bool CanRenameSelection =>
        SelectedCanMutate && !(SelectedItem?.File?.IsReference == true) &&
        (!IsInExportTree || CanExportRename);

    /// <summary>
    /// Delete is blocked only for locked references, while rename is blocked for every reference.
    /// Inside an export tree, the matching export permission is also required.
    /// </summary>
    public bool CanDeleteSelection =>
        SelectedCanMutate && !(SelectedItem?.File?.ReferenceLocked == true) &&
        (!IsInExportTree || CanExportDelete);

    public bool HasSelection => SelectedItem is not null;

    public bool SelectedIsFolderLike => SelectedItem?.IsFolderLike == true;

    public bool SelectedIsFolder => SelectedItem?.Kind == ExplorerItemKind.Folder;

    /// <summary>
    /// A selected file that is not a reference.
    /// </summary>
    public bool SelectedIsSourceFile =>
        SelectedIsFile && SelectedItem?.File?.IsReference != true;

    /// <summary>
    /// True for folders and for non-reference files.
    /// </summary>
    public bool SelectedHasActivity => SelectedIsFolder || SelectedIsSourceFile;

    public bool SelectedIsFile => SelectedItem?.Kind == ExplorerItemKind.File;

    public bool SelectedIsVideo => SelectedItem?.IsVideo == true;

    public bool SelectedIsMediaFile =>
        SelectedItem?.File is { } file && (AssetDetailViewModel.IsImageFile(file) || AssetDetailViewModel.IsVideoFile(file));

    /// <summary>
    /// True for folders and files; false for the virtual Main entry or no selection.
    /// </summary>
    public bool SelectedCanMutate => SelectedIsFolder || SelectedIsFile;

    public bool SelectedIsFavorite => SelectedItem?.IsFavorite == true;

    /// <summary>
    /// Reads as (file and not a reference) or folder, since &amp;&amp; binds tighter than ||.
    /// </summary>
    public bool SelectedCanShare =>
        SelectedIsFile && SelectedItem?.File?.IsReference != true || SelectedIsFolder;

    /// <summary>
    /// Checks the signed-in user's permission list, and is false when no user is signed in. The
    /// export flags below follow the same pattern.
    /// </summary>
    public bool CanManageShares =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:share:create") == true;

    // ---- Export permissions + tree ------------------------------------------

    public bool CanExportRead =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:export:read") == true;

    public bool CanExportUpload =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:export:upload") == true;

    public bool CanExportDelete =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:export:delete") == true;

    public bool CanExportMove =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:export:move") == true;

    public bool CanExportRename =>
        _services.AuthService.CurrentUser?.Permissions.Contains("files:export:rename") == true;

    /// <summary>True while navigating inside an Export subtree (any segment is an export folder).</summary>
    public bool IsInExportTree =>
        Breadcrumbs.Any(b => b.IsExportSegment);

    /// <summary>Folder for the current view — used to check write permission before upload.</summary>
    public Folder? CurrentFolder =>
        Breadcrumbs.Count > 0 ? Breadcrumbs[^1].Folder : null;

    /// <summary>
    /// The innermost link segment in the current location.
    /// </summary>
    private BreadcrumbItemViewModel? CurrentLinkSegment =>
        Breadcrumbs.LastOrDefault(b => b.IsLinkSegment);

    /// <summary>
    /// True when any breadcrumb segment is a link segment.
    /// </summary>
    public bool IsInLinkTree => CurrentLinkSegment is not null;

    public bool IsCurrentFolderLink => CurrentFolder?.IsLink == true;

    /// <summary>
    /// Compares against false, so a location without a Folder object, such as the Library root or
    /// Main, counts as writable.
    /// </summary>
    public bool CurrentFolderCanWrite => CurrentFolder?.CanWrite != false;

    /// <summary>One-line explanation of the current location, or empty outside a link.</summary>
    public string LinkHintText
    {
        get
        {
            // Uses the innermost link segment. One text is returned when that segment is an
            // ancestor of the current location; otherwise the current folder's write flag chooses
            // between two texts. A blank target path is replaced by a fixed phrase.
            var segment = CurrentLinkSegment;
            if (segment?.Folder is not { } folder)
                return string.Empty;

            var target = string.IsNullOrWhiteSpace(folder.LinkTargetPath)
                ? "başka bir klasör"
                : folder.LinkTargetPath!;

            if (!ReferenceEquals(segment, Breadcrumbs[^1]))
                return $"{segment.Label} aynasının içindesiniz — gerçek konum: {target}";

            return folder.CanWrite
                ? $"Ortak klasör — içerik {target} altında tutulur, buraya eklediğiniz dosyalar oraya gider."
                : $"Bu klasör {target} klasörünün aynasıdır. İçeriği kullanabilirsiniz ama değiştiremezsiniz; değişiklikler kaynak klasörde yapılır.";
        }
    }

    /// <summary>
    /// True anywhere below the Library root. OnIsMainViewChanged and the navigation methods
    /// re-announce it.
    /// </summary>
    public bool CanGoUp => Breadcrumbs.Count > 1;

    /// <summary>
    /// Never true inside Main. Otherwise the location must be writable, and export creation also
    /// needs export upload permission.
    /// </summary>
    public bool CanCreateFolder =>
        !IsMainView && CurrentFolderCanWrite &&
        (!RequiresExportUploadForCreate || CanExportUpload);

    /// <summary>
    /// Unlike CanCreateFolder, this does not exclude Main.
    /// </summary>
    public bool CanUploadFiles =>
        CurrentFolderCanWrite && (!IsInExportTree || CanExportUpload);

    /// <summary>
    /// Creating a folder counts as "uploading" into Export: inside an export tree,
    /// or already choosing Export type.
    /// </summary>
    public bool RequiresExportUploadForCreate =>
        IsInExportTree ||
        string.Equals(SelectedFolderTypeOption?.Value ?? "normal", "export", StringComparison.OrdinalIgnoreCase);

    public string FavoriteLabel => SelectedIsFavorite ? "Remove favorite" : "Add favorite";

    /// <summary>
    /// With nothing selected it mirrors StatusText. For a file it also appends the size label, with
    /// the parts separated by middle dots.
    /// </summary>
    public string SelectionSummary =>
        SelectedItem is null
            ? StatusText
            : $"{SelectedItem.KindLabel} · {SelectedItem.Name}" + (SelectedItem.Kind == ExplorerItemKind.File ? $" · {SelectedItem.SizeLabel}" : "");

    // ---- Zarif klasör paneli: drop hint / create folder / filter / empty state ----

    partial void OnSelectedFolderTypeOptionChanged(FolderTypeOption value)
    {
        // Creation rights depend on the chosen folder type, so both flags are refreshed.
        OnPropertyChanged(nameof(RequiresExportUploadForCreate));
        OnPropertyChanged(nameof(CanCreateFolder));
    }

    partial void OnIsMainViewChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCreateFolder));
        OnPropertyChanged(nameof(CanGoUp));
    }

    public string EmptyStateText => HasActiveFilter
        ? "No files match this filter"
        : "This folder is empty";

    /// <summary>
    /// Sets up the overlays, the Library breadcrumb and the default folder type, hooks the
    /// collection and layout notifications, and starts the first load without awaiting it. The
    /// folder permissions overlay receives LoadCurrentAsync so it can refresh the page after its
    /// own changes.
    /// </summary>
    public FileExplorerViewModel(
        AppServices services,
        Action<string>? openVideoReview = null,
        Action<string>? openAsset = null,
        Action<string>? openVersionHistory = null,
        Action<string>? openUploadStaging = null,
        Action<string>? openShareToken = null,
        Action? openSharedLibrary = null)
    {
        _services = services;
        _openVideoReview = openVideoReview;
        _openAsset = openAsset;
        _openVersionHistory = openVersionHistory;
        _openUploadStaging = openUploadStaging;
        _openShareToken = openShareToken;
        _openSharedLibrary = openSharedLibrary;

        MediaViewer = new MediaViewerOverlayViewModel(services, openAsset, openVideoReview);
        ActivityLogs = new ActivityLogsOverlayViewModel(services);
        SyncSetup = new SyncSetupOverlayViewModel();
        FileDetail = new FileDetailOverlayViewModel(services, openVersionHistory);
        FolderPermissions = new FolderPermissionsOverlayViewModel(services, LoadCurrentAsync);
        // Root segment: null folder id, not Main, not export, and no Folder object.
        Breadcrumbs.Add(new BreadcrumbItemViewModel(null, "Library", false, false, null));
        SelectedFolderTypeOption = FolderTypeOptions[0];
        Items.CollectionChanged += OnItemsChanged;
        // The All option is selected first and then added as the only filter option until the tag
        // catalog loads.
        SelectedTagFilter = TagFilterOption.All;
        TagFilterOptions.Add(SelectedTagFilter);
        Layout.PropertyChanged += OnLayoutChanged;
        // Fire-and-forget: the load reports its own errors through ErrorMessage.
        _ = LoadCurrentAsync();
    }

    /// <summary>
    /// Relays only width and mode changes of the shared layout state to the layout flags and card
    /// metrics.
    /// </summary>
    private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VelteLin.UI.Services.LayoutState.IsCompact)
            or nameof(VelteLin.UI.Services.LayoutState.IsWide)
            or nameof(VelteLin.UI.Services.LayoutState.Mode)
            or nameof(VelteLin.UI.Services.LayoutState.IsPhone)
            or nameof(VelteLin.UI.Services.LayoutState.Width))
        {
            OnPropertyChanged(nameof(IsCompactLayout));
            OnPropertyChanged(nameof(IsWideLayout));
            OnPropertyChanged(nameof(ShowDropHint));
            OnPropertyChanged(nameof(GridColumns));
            NotifyCardMetrics();
        }
    }

    /// <summary>
    /// Runs on every add, remove and clear, so during ApplyFilter the status text is recomputed
    /// once for each item added.
    /// </summary>
    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsEmpty));
        UpdateStatusText();
    }

    /// <summary>
    /// Everything derived from Breadcrumbs is computed, so each navigation step calls this after
    /// changing the stack.
    /// </summary>
    private void NotifyExportTreeUi()
    {
        OnPropertyChanged(nameof(IsInExportTree));
        OnPropertyChanged(nameof(RequiresExportUploadForCreate));
        OnPropertyChanged(nameof(CanCreateFolder));
        OnPropertyChanged(nameof(CanUploadFiles));
        OnPropertyChanged(nameof(CanRenameSelection));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(CurrentFolder));
        OnPropertyChanged(nameof(IsInLinkTree));
        OnPropertyChanged(nameof(IsCurrentFolderLink));
        OnPropertyChanged(nameof(CurrentFolderCanWrite));
        OnPropertyChanged(nameof(LinkHintText));
    }

    // ---- Commands ---------------------------------------------------------

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadCurrentAsync();
    }

    /// <summary>
    /// Opening an item selects it first. A folder pushes a breadcrumb, marked as export when its
    /// type is export or the location is already inside an export tree, so everything below an
    /// export folder stays in it. The virtual Main entry pushes a Main segment, and files go to
    /// video review or the asset handler.
    /// </summary>
    [RelayCommand]
    private async Task OpenItemAsync(ExplorerItemViewModel? item)
    {
        if (item is null)
            return;

        SelectedItem = item;

        switch (item.Kind)
        {
            case ExplorerItemKind.Folder when item.Folder is not null:
                await EnterFolderAsync(
                    item.Folder.Id,
                    item.Folder.Name,
                    isMain: false,
                    isExportSegment: string.Equals(item.Folder.FolderType, "export", StringComparison.OrdinalIgnoreCase) || IsInExportTree,
                    folder: item.Folder);
                break;
            case ExplorerItemKind.VirtualMain:
                await EnterFolderAsync(null, "Main", isMain: true);
                break;
            case ExplorerItemKind.File:
                if (item.IsVideo)
                    ReviewVideo(item.File);
                else if (item.File is not null)
                    OpenAsset(item.File);
                break;
        }
    }

    /// <summary>
    /// Pops segments until the top matches the clicked one. IsMain is compared as well because the
    /// Library root and Main both have a null folder id. Example: at Library &gt; Projects &gt; Q1,
    /// clicking Library pops Q1 and then Projects.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToBreadcrumbAsync(BreadcrumbItemViewModel? item)
    {
        if (item is null)
            return;

        while (Breadcrumbs.Count > 0 && (Breadcrumbs[^1].FolderId != item.FolderId || Breadcrumbs[^1].IsMain != item.IsMain))
            Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);

        CurrentFolderId = item.FolderId;
        IsMainView = item.IsMain;
        CurrentPathLabel = item.Label;
        OnPropertyChanged(nameof(CanGoUp));
        NotifyExportTreeUi();
        await LoadCurrentAsync();
    }

    /// <summary>
    /// The Library root is never removed, and the new top becomes the current location.
    /// </summary>
    [RelayCommand]
    private async Task GoUpAsync()
    {
        if (Breadcrumbs.Count <= 1)
            return;

        Breadcrumbs.RemoveAt(Breadcrumbs.Count - 1);
        var parent = Breadcrumbs[^1];
        CurrentFolderId = parent.FolderId;
        IsMainView = parent.IsMain;
        CurrentPathLabel = parent.Label;
        OnPropertyChanged(nameof(CanGoUp));
        NotifyExportTreeUi();
        await LoadCurrentAsync();
    }

    /// <summary>
    /// Opens only when a folder can be created here; hiding the bar discards the typed name.
    /// </summary>
    [RelayCommand]
    private void ToggleNewFolderBar()
    {
        if (!CanCreateFolder)
            return;
        ShowNewFolderBar = !ShowNewFolderBar;
        if (!ShowNewFolderBar)
            NewFolderName = string.Empty;
    }

    /// <summary>
    /// The name is trimmed, and the folder is created under the current folder id (null at the
    /// Library root) with the active department. On success the folder type resets to the first
    /// option and the bar hides before the reload.
    /// </summary>
    [RelayCommand]
    private async Task CreateFolderAsync()
    {
        if (!CanCreateFolder || string.IsNullOrWhiteSpace(NewFolderName))
            return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            await _services.ApiClient.CreateFolderAsync(new CreateFolderRequest
            {
                Name = NewFolderName.Trim(),
                ParentId = CurrentFolderId,
                FolderType = SelectedFolderTypeOption?.Value ?? "normal",
                DepartmentId = _services.DepartmentContext.ActiveDepartmentId,
            });
            NewFolderName = string.Empty;
            SelectedFolderTypeOption = FolderTypeOptions[0];
            ShowNewFolderBar = false;
            await LoadCurrentAsync();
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
    /// After the rename check, dispatches by item kind to the folder or file variant; a failed
    /// check shows a fixed message instead.
    /// </summary>
    [RelayCommand]
    private void BeginRenameSelected()
    {
        if (!CanRenameSelection)
        {
            ErrorMessage = "Export adlandırma izniniz yok.";
            return;
        }
        if (SelectedItem?.Kind == ExplorerItemKind.Folder && SelectedItem.Folder is not null)
            BeginRenameFolder(SelectedItem.Folder);
        else if (SelectedItem?.Kind == ExplorerItemKind.File && SelectedItem.File is not null)
            BeginRenameFile(SelectedItem.File);
    }

    [RelayCommand]
    private void BeginDeleteSelected()
    {
        if (!CanDeleteSelection)
        {
            ErrorMessage = "Export silme izniniz yok.";
            return;
        }
        if (SelectedItem?.Kind == ExplorerItemKind.Folder && SelectedItem.Folder is not null)
            BeginDeleteFolder(SelectedItem.Folder);
        else if (SelectedItem?.Kind == ExplorerItemKind.File && SelectedItem.File is not null)
            BeginDeleteFile(SelectedItem.File);
    }

    /// <summary>
    /// Only one of the two ids is set, so ConfirmRenameAsync knows which API to call. The field is
    /// prefilled with the current name.
    /// </summary>
    [RelayCommand]
    private void BeginRenameFolder(Folder? folder)
    {
        if (folder is null)
            return;
        _renameFolderId = folder.Id;
        _renameFileId = null;
        RenameDialogTitle = "Rename folder";
        RenameValue = folder.Name;
        ShowRenameDialog = true;
    }

    [RelayCommand]
    private void BeginRenameFile(AppFile? file)
    {
        if (file is null)
            return;
        _renameFileId = file.Id;
        _renameFolderId = null;
        RenameDialogTitle = "Rename file";
        RenameValue = file.Name;
        ShowRenameDialog = true;
    }

    [RelayCommand]
    private void CancelRename()
    {
        ShowRenameDialog = false;
        _renameFolderId = null;
        _renameFileId = null;
    }

    /// <summary>
    /// Blank names are ignored, and the name is sent trimmed. On failure the dialog and the stored
    /// id remain, so the user can retry; on success both are cleared before the reload.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRenameAsync()
    {
        if (string.IsNullOrWhiteSpace(RenameValue))
            return;

        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            if (_renameFolderId is not null)
                await _services.ApiClient.RenameFolderAsync(_renameFolderId, RenameValue.Trim());
            else if (_renameFileId is not null)
                await _services.ApiClient.RenameFileAsync(_renameFileId, RenameValue.Trim());

            ShowRenameDialog = false;
            _renameFolderId = null;
            _renameFileId = null;
            await LoadCurrentAsync();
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

    [RelayCommand]
    private void BeginDeleteFolder(Folder? folder)
    {
        if (folder is null)
            return;
        _deleteFolderId = folder.Id;
        _deleteFileId = null;
        DeleteDialogMessage = $"Delete folder \"{folder.Name}\"?";
        ShowDeleteDialog = true;
    }

    [RelayCommand]
    private void BeginDeleteFile(AppFile? file)
    {
        if (file is null)
            return;
        _deleteFolderId = null;
        _deleteFileId = file.Id;
        DeleteDialogMessage = $"Delete file \"{file.Name}\"?";
        ShowDeleteDialog = true;
    }

    [RelayCommand]
    private void CancelDelete()
    {
        ShowDeleteDialog = false;
        _deleteFolderId = null;
        _deleteFileId = null;
    }

    /// <summary>
    /// Calls the folder or file delete depending on which id is set, then clears the selection
    /// because its item is gone, and reloads. A failure keeps the dialog open.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            if (_deleteFolderId is not null)
                await _services.ApiClient.DeleteFolderAsync(_deleteFolderId);
            else if (_deleteFileId is not null)
                await _services.ApiClient.DeleteFileAsync(_deleteFileId);

            ShowDeleteDialog = false;
            _deleteFolderId = null;
            _deleteFileId = null;
            SelectedItem = null;
            await LoadCurrentAsync();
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
    /// Checks upload rights first, then prefers the host's staging screen. Otherwise files are
    /// picked here and uploaded directly, and in Main the target folder is null.
    /// </summary>
    [RelayCommand]
    private async Task UploadFileAsync()
    {
        if (!CanUploadFiles)
        {
            ErrorMessage = "Export yükleme izniniz yok.";
            return;
        }

        if (_openUploadStaging is not null)
        {
            var stagingFolder = IsMainView ? null : CurrentFolderId;
            _openUploadStaging(stagingFolder);
            return;
        }

        var files = await _services.FilePicker.OpenFilesAsync(new FileOpenPickRequest
        {
            AllowMultiple = true,
            Title = "Upload files",
        });

        if (files.Count == 0)
            return;

        await UploadPickedFilesAsync(files);
    }

    [RelayCommand]
    private void OpenUploadStaging()
    {
        if (!CanUploadFiles)
        {
            ErrorMessage = "Export yükleme izniniz yok.";
            return;
        }
        var stagingFolder = IsMainView ? null : CurrentFolderId;
        _openUploadStaging?.Invoke(stagingFolder);
    }

    [RelayCommand]
    private void OpenSharedLibrary()
    {
        _openSharedLibrary?.Invoke();
    }

    /// <summary>
    /// Public so the view can hand over dropped or picked files. Files upload one at a time in list
    /// order. A failure stops the loop, leaves the earlier files uploaded and shows the error. On
    /// full success the status gives the count and the page reloads.
    /// </summary>
    public async Task UploadPickedFilesAsync(IReadOnlyList<PickedFile> files)
    {
        if (!CanUploadFiles)
        {
            ErrorMessage = "Export yükleme izniniz yok.";
            return;
        }

        if (files.Count == 0)
            return;

        IsLoading = true;
        IsUploading = true;
        UploadProgress = 0;
        ErrorMessage = string.Empty;
        ShareLinkMessage = string.Empty;
        // Main uploads use a null folder id, the same as the staging target.
        var uploadFolderId = IsMainView ? null : CurrentFolderId;
        var completed = 0;
        try
        {
            foreach (var file in files)
            {
                UploadStatus = $"Uploading {file.Name} ({completed + 1}/{files.Count})…";
                // Progress may be reported off the UI thread, so updates are posted to it. The
                // overall fraction is (files done + current fraction) / total. For example, with 3
                // files and the second file at 0.5, the bar shows (1 + 0.5) / 3 = 0.5.
                // A report that lands after its file finished is stale and dropped, so it cannot
                // overwrite the completion status.
                var current = completed;
                var fileProgress = new Progress<double>(p =>
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (completed != current) return;
                        UploadProgress = (completed + p) / files.Count;
                        UploadStatus = $"Uploading {file.Name}… {p:P0}";
                    }));
                await _services.UploadWithNamingAsync(file, uploadFolderId, fileProgress);
                // Incrementing after the upload makes any later reports from this file's progress
                // object stale, and the check inside the callback drops them.
                completed++;
            }

            UploadStatus = files.Count == 1 ? "Upload complete." : $"{files.Count} files uploaded.";
            await LoadCurrentAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            UploadStatus = string.Empty;
        }
        finally
        {
            IsLoading = false;
            IsUploading = false;
        }
    }

    [RelayCommand]
    private void ReviewSelected()
    {
        if (SelectedItem?.File is not null)
            ReviewVideo(SelectedItem.File);
    }

    // ---- Internals --------------------------------------------------------

    private async Task EnterFolderAsync(string? folderId, string name, bool isMain, bool isExportSegment = false, Folder? folder = null)
    {
        // Sets the current location and pushes its breadcrumb before re-announcing the navigation
        // flags, so the new segment counts when IsInExportTree is read, and only then loads.
        CurrentFolderId = folderId;
        IsMainView = isMain;
        CurrentPathLabel = name;
        Breadcrumbs.Add(new BreadcrumbItemViewModel(folderId, name, isMain, isExportSegment, folder));
        OnPropertyChanged(nameof(CanGoUp));
        NotifyExportTreeUi();
        await LoadCurrentAsync();
    }

    /// <summary>Runs one load at a time; a request that arrives mid-load is folded
    /// into a single follow-up pass.</summary>
    private async Task LoadCurrentAsync()
    {
        // Example: three calls during one load set the flag three times but cause only one extra
        // pass. A caller that arrives mid-load returns at once, before that follow-up pass has
        // run.
        if (_isLoadRunning)
        {
            _reloadRequested = true;
            return;
        }

        _isLoadRunning = true;
        try
        {
            // The flag is cleared before each pass, so requests made during that pass trigger
            // another one.
            do
            {
                _reloadRequested = false;
                await LoadOnceAsync();
            }
            while (_reloadRequested);
        }
        finally
        {
            _isLoadRunning = false;
        }
    }

    /// <summary>
    /// One listing pass. The tag, scope and query are recorded before any request, so change
    /// handlers fired during the load, such as the tag reselection in SyncTagFilterOptions, treat
    /// them as already loaded. Branch order: search mode first, then Main, then the Library root
    /// (no folder id), otherwise a folder's contents.
    /// </summary>
    private async Task LoadOnceAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        SelectedItem = null;
        IsResultTruncated = false;
        _loadedTagId = ActiveTagId;
        _loadedScope = SearchScope;
        _loadedQuery = SearchQuery;
        try
        {
            _allItems = new List<ExplorerItemViewModel>();
            try
            {
                // Tag catalog failures are ignored, so the listing still loads.
                await EnsureAllTagsAsync();
            }
            catch
            {
            }

            if (IsSearchMode)
            {
                await LoadSearchResultsAsync();
            }
            else if (IsMainView)
            {
                // Main lists files with no folder and the second argument set to true.
                var files = await _services.ApiClient.ListFilesAsync(
                    null, true, false, SearchLimit, SearchQuery, null, null, null, null, CancellationToken.None);
                NoteTruncation(files.Count);
                foreach (var file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    _allItems.Add(ExplorerItemViewModel.FromFile(file, null));
            }
            else if (CurrentFolderId is null)
            {
                // The root shows the virtual Main entry first, then the department's folders
                // merged with the shared roots in the order SharedFolderSection gives, then
                // favorite files marked "Favorite". Only the favorites count decides truncation
                // here.
                var folders = await _services.ApiClient.ListFoldersAsync(null, _services.DepartmentContext.ActiveDepartmentId);
                var sharedRoots = await LoadSharedRootsAsync();
                _allItems.Add(ExplorerItemViewModel.VirtualMain());
                foreach (var row in SharedFolderSection.Order(folders, sharedRoots))
                    _allItems.Add(ExplorerItemViewModel.FromFolder(row.Folder, row.SectionLabel, row.IsFromOtherDepartment));

                var favorites = await _services.ApiClient.ListFilesAsync(
                    null, null, true, SearchLimit, SearchQuery, null, null, null, null, CancellationToken.None);
                NoteTruncation(favorites.Count);
                foreach (var file in favorites.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    _allItems.Add(ExplorerItemViewModel.FromFile(file, "Favorite"));
            }
            else
            {
                // Inside a folder, subfolders come first and then files, each sorted by name
                // case-insensitively. Only the file count decides truncation.
                var folders = await _services.ApiClient.ListFoldersAsync(CurrentFolderId, null);
                var files = await _services.ApiClient.ListFilesAsync(
                    CurrentFolderId, null, false, SearchLimit, SearchQuery, null, null, null, null, CancellationToken.None);
                NoteTruncation(files.Count);
                foreach (var folder in folders.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    _allItems.Add(ExplorerItemViewModel.FromFolder(folder, null, false));
                foreach (var file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    _allItems.Add(ExplorerItemViewModel.FromFile(file, null));
            }

            ApplyFilter();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            // A 422 response means the server rejected the filter. The loaded markers are reset
            // before the scope and tag change, so those handlers see nothing new and do not start
            // another reload that would fail the same way.
            ErrorMessage = $"Filter cleared — the server rejected it ({ex.Message}).";
            _loadedScope = "folder";
            _loadedTagId = null;
            SearchScope = "folder";
            SelectedTagFilter = TagFilterOptions.FirstOrDefault(o => o.Id is null) ?? TagFilterOption.All;
            Items.Clear();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            Items.Clear();
        }
        finally
        {
            // CanSearchEverywhere is re-announced because the active department may have changed
            // since the last load.
            IsLoading = false;
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CanSearchEverywhere));
            UpdateStatusText();
        }
    }

    /// <summary>
    /// A failure to list shared folders yields an empty list, so the root still shows the
    /// department's own folders.
    /// </summary>
    private async Task<List<Folder>> LoadSharedRootsAsync()
    {
        try
        {
            return await _services.ApiClient.ListSharedFoldersAsync(
                CancellationToken.None, _services.DepartmentContext.ActiveDepartmentId);
        }
        catch
        {
            return new List<Folder>();
        }
    }

    /// <summary>
    /// Argument trace: the everywhere scope passes no folder and no Main flag. Folder scope in Main
    /// passes no folder and the Main flag true. Folder scope in a folder passes that folder's id.
    /// The tag mode "all" is sent only with a tag, along with the active department and the raw
    /// scope.
    /// </summary>
    private async Task LoadSearchResultsAsync()
    {
        var everywhere = IsEverywhereScope;
        var files = await _services.ApiClient.ListFilesAsync(
            everywhere || IsMainView ? null : CurrentFolderId,
            everywhere || !IsMainView ? null : (bool?)true,
            false,
            SearchLimit,
            SearchQuery,
            ActiveTagId,
            IsTagFilterActive ? "all" : null,
            _services.DepartmentContext.ActiveDepartmentId,
            SearchScope,
            CancellationToken.None);
        NoteTruncation(files.Count);
        foreach (var file in files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            _allItems.Add(ExplorerItemViewModel.FromFile(file, SectionForFile(file)));
    }

    /// <summary>
    /// Files without a folder id are grouped under "Main", and the rest under their folder name.
    /// </summary>
    private static string SectionForFile(AppFile file)
    {
        return string.IsNullOrEmpty(file.FolderId) ? "Main" : file.FolderName;
    }

    private void NoteTruncation(int count)
    {
        // The notice shows whenever the server returned the full cap of 200. Exactly 200 matches
        // also counts as truncated.
        IsResultTruncated = count >= SearchLimit;
    }

    /// <summary>Refills <see cref="Items"/> from <see cref="_allItems"/> through the
    /// current filter text. Client-side only — no server round trip, no flicker.</summary>
    private void ApplyFilter()
    {
        // The text is trimmed, so whitespace alone shows everything.
        var query = FilterText.Trim();
        Items.Clear();
        IEnumerable<ExplorerItemViewModel> source = _allItems;
        if (!string.IsNullOrEmpty(query))
        {
            // Files are already filtered by the server; folders match by name containment.
            source = source.Where(i => i.Kind == ExplorerItemKind.File ||
                i.Name.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        foreach (var item in source)
            Items.Add(item);

        UpdateStatusText();
        OnPropertyChanged(nameof(IsEmpty));
        // Thumbnail loading restarts for the new contents; the previous run is cancelled inside.
        _ = LoadThumbnailsAsync();
    }

    /// <summary>
    /// Source of the running thumbnail pass, cancelled when a new pass starts.
    /// </summary>
    private CancellationTokenSource? _thumbnailCts;

    /// <summary>
    /// Card thumbnails: image/video items fetch their real image through a bounded
    /// worker pool (4 in flight) so scrolling and search stay responsive.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        // Cancelling the previous source stops its waiting and running fetches, so a quick
        // refilter does not keep loading thumbnails for items no longer shown.
        _thumbnailCts?.Cancel();
        _thumbnailCts = new CancellationTokenSource();
        var ct = _thumbnailCts.Token;

        var candidates = Items.Where(i => i.CanShowThumbnail).ToList();
        // At most four items fetch at a time.
        var gate = new SemaphoreSlim(4);
        try
        {
            var tasks = candidates.Select(async item =>
            {
                // If cancelled while waiting, WaitAsync throws before the try, so a slot that was
                // never taken is not released. WhenAll then rethrows the cancellation, and it is
                // caught below.
                await gate.WaitAsync(ct);
                try
                {
                    await item.EnsureThumbnailAsync(_services, ct);
                }
                catch (OperationCanceledException) { }
                finally { gate.Release(); }
            });
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (OperationCanceledException) { }
        }
        finally { gate.Dispose(); }
    }

    /// <summary>
    /// Without a filter, it counts folders (the virtual Main entry included) and files: one folder
    /// and three files read "1 folder, 3 files". With a filter, only files are counted, followed by
    /// what is filtering.
    /// </summary>
    private void UpdateStatusText()
    {
        var folders = Items.Count(i => i.Kind is ExplorerItemKind.Folder or ExplorerItemKind.VirtualMain);
        var files = Items.Count(i => i.Kind == ExplorerItemKind.File);

        if (!HasActiveFilter)
        {
            StatusText = $"{folders} folder{(folders == 1 ? "" : "s")}, {files} file{(files == 1 ? "" : "s")}";
            OnPropertyChanged(nameof(SelectionSummary));
            return;
        }

        // Search mode is a flat cross-folder list, so it says how many files matched
        // and what produced them; folder mode says what is filtering the current listing.
        var parts = new List<string> { $"{files} file{(files == 1 ? "" : "s")}" };
        // modes is the same list as parts, so these additions become part of the joined text.
        // Example: five matches for tag Draft, everywhere, with text logo read "5 files · tag:
        // Draft · all folders · search: logo".
        var modes = parts;
        if (IsTagFilterActive && SelectedTagFilter is not null)
            modes.Add($"tag: {SelectedTagFilter.Name}");
        if (IsSearchMode)
            modes.Add(IsEverywhereScope ? "all folders" : "this folder");
        var text = FilterText.Trim();
        if (!string.IsNullOrEmpty(text))
            modes.Add($"search: {text}");
        StatusText = string.Join(" · ", parts);
        OnPropertyChanged(nameof(SelectionSummary));
    }
}
