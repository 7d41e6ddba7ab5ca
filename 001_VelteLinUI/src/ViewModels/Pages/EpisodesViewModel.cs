/*
 * Loads the active department's projects into a cached list and rebuilds the visible episode cards
 * from it, either grouped by season or as a flat list. Cards are rebuilt by searching, filtering
 * by status and favorite flag, and then sorting. The view binds the option objects, which are
 * copied into the string filter properties; each change to a string filter triggers a rebuild.
 * Create, bulk create, favorite and activate commands call the API client and then either reload
 * or patch the cache in place and rebuild. Card selection is delayed by 280 ms through a shared
 * cancellation source, and navigation commands cancel that pending selection before handing the
 * project to the delegates given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels.Pages;

public partial class EpisodesViewModel : ViewModelBase
{
    private readonly AppServices _services;
    /// <summary>
    /// Each navigation delegate receives the project id and the project name, in that order.
    /// </summary>
    private readonly Action<string, string> _openTaskBoard;
    private readonly Action<string, string> _openSceneBoard;
    /// <summary>
    /// Optional; when it is null, OpenScenario does nothing after its checks pass.
    /// </summary>
    private readonly Action<string>? _openScenario;
    /// <summary>
    /// Unfiltered projects from the last load; ApplyFilters derives every card from this list, and
    /// the favorite and activate commands patch it in place so later rebuilds stay consistent.
    /// </summary>
    private List<Project> _allProjects = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The filter, grouping and sort values are matched in ApplyFilters; an unmatched value falls
    /// through to no filtering or to the episode-ascending order.
    /// </summary>
    [ObservableProperty] private string _favoriteFilter = "all";
    [ObservableProperty] private string _statusFilter = "active";
    [ObservableProperty] private string _groupBy = "season";
    [ObservableProperty] private string _sortBy = "episode_asc";
    [ObservableProperty] private EpisodeCardViewModel? _selectedEpisode;
    [ObservableProperty] private bool _showCreateDialog;
    [ObservableProperty] private string _createName = string.Empty;
    [ObservableProperty] private string _createDescription = string.Empty;
    [ObservableProperty] private string _createSeason = "1";
    [ObservableProperty] private string _createEpisode = "1";

    [ObservableProperty] private bool _showBulkDialog;
    [ObservableProperty] private string _bulkSeason = "1";
    [ObservableProperty] private string _bulkStartEpisode = "1";
    [ObservableProperty] private string _bulkCount = "1";
    [ObservableProperty] private string _bulkNamePrefix = "Episode";

    /// <summary>
    /// Selected options are the view-bound side: a non-null option copies its Value into the
    /// matching string property, while null leaves that property unchanged.
    /// </summary>
    [ObservableProperty] private EpisodeFilterOption? _selectedFavoriteFilter;
    [ObservableProperty] private EpisodeFilterOption? _selectedStatusFilter;
    [ObservableProperty] private EpisodeFilterOption? _selectedGroupBy;
    [ObservableProperty] private EpisodeFilterOption? _selectedSortBy;

    [ObservableProperty] private int _totalProjectCount;
    [ObservableProperty] private int _activeProjectCount;
    [ObservableProperty] private int _pendingProjectCount;
    [ObservableProperty] private int _completedProjectCount;

    public ObservableCollection<SeasonGroupViewModel> SeasonGroups { get; } = new();
    public ObservableCollection<EpisodeCardViewModel> FlatEpisodes { get; } = new();

    public IReadOnlyList<EpisodeFilterOption> FavoriteFilterOptions { get; } = new[]
    {
        new EpisodeFilterOption("all", "Favori: tümü"),
        new EpisodeFilterOption("favorites", "Favoriler"),
        new EpisodeFilterOption("nonfavorites", "Favori değil"),
    };

    public IReadOnlyList<EpisodeFilterOption> StatusFilterOptions { get; } = new[]
    {
        new EpisodeFilterOption("all", "Tüm projeler"),
        new EpisodeFilterOption("active", "Aktif"),
        new EpisodeFilterOption("passive", "Beklemede"),
        new EpisodeFilterOption("completed", "Tamamlanan"),
    };

    public IReadOnlyList<EpisodeFilterOption> GroupByOptions { get; } = new[]
    {
        new EpisodeFilterOption("season", "Sezon görünümü"),
        new EpisodeFilterOption("none", "Düz liste"),
    };

    public IReadOnlyList<EpisodeFilterOption> SortByOptions { get; } = new[]
    {
        new EpisodeFilterOption("episode_asc", "Bölüme göre"),
        new EpisodeFilterOption("episode_desc", "Bölüme göre (ters)"),
        new EpisodeFilterOption("name", "İsme göre"),
    };

    /// <summary>
    /// Counts the cards in whichever collection is currently shown, so it changes with search,
    /// filters and grouping.
    /// </summary>
    public int VisibleProjectCount => EnumerateCards().Count();

    public EpisodesViewModel(
        AppServices services,
        Action<string, string> openBoard,
        Action<string, string> openScenarios,
        Action<string>? onOpenScenario = null)
    {
        _services = services;
        _openTaskBoard = openBoard;
        _openSceneBoard = openScenarios;
        _openScenario = onOpenScenario;

        // Set the initial filter selections
        SelectedFavoriteFilter = FavoriteFilterOptions[0];
        // Users holding "admin:access" start on index 0 ("all"), others on index 1 ("active"). The
        // change hook then copies the option's Value into StatusFilter.
        SelectedStatusFilter = StatusFilterOptions[
            _services.AuthService.CurrentUser?.Permissions.Contains("admin:access") == true ? 0 : 1];
        SelectedGroupBy = GroupByOptions[0];
        SelectedSortBy = SortByOptions[0];

        // Not awaited, so the constructor returns before projects arrive; LoadAsync sets IsLoading
        // before its first await and reports failures through ErrorMessage.
        LoadAsync();
    }

    [RelayCommand]
    private void SetStatusFilter(string? value)
    {
        // An unknown value yields null, which the change hook ignores, so StatusFilter keeps its
        // previous value.
        SelectedStatusFilter = StatusFilterOptions.FirstOrDefault(option => option.Value == value);
    }

    /// <summary>
    /// Gets the layout state for responsive design.
    /// </summary>
    public LayoutState Layout => _services.GetLayoutState();

    /// <summary>
    /// Gets whether the layout is wide.
    /// </summary>
    public bool IsWideLayout => Layout.IsWide;

    /// <summary>
    /// Gets whether the layout is compact.
    /// </summary>
    public bool IsCompactLayout => Layout.IsCompact;

    /// <summary>
    /// Gets whether an episode is currently selected.
    /// </summary>
    public bool HasSelectedEpisode => SelectedEpisode is not null;

    /// <summary>
    /// Gets whether to show the detail panel (wide layout with selection).
    /// </summary>
    public bool ShowDetailPanel => IsWideLayout && HasSelectedEpisode;

    /// <summary>
    /// Gets whether to show the detail panel in compact mode.
    /// </summary>
    public bool ShowCompactDetail => IsCompactLayout && HasSelectedEpisode;

    /// <summary>
    /// Gets whether to show the season group view.
    /// </summary>
    public bool ShowSeasonGroups => GroupBy == "season" && string.IsNullOrWhiteSpace(SearchText);

    /// <summary>
    /// Gets whether to show the flat list view.
    /// </summary>
    public bool ShowFlatList => !ShowSeasonGroups;

    /// <summary>
    /// Gets whether the list is empty (no items to display).
    /// </summary>
    public bool IsEmpty => !IsLoading && FlatEpisodes.Count == 0 && SeasonGroups.Count == 0;

    /// <summary>
    /// Gets whether the current user has permission to create projects.
    /// </summary>
    public bool CanCreateProject => _services.AuthService.CurrentUser?.Permissions.Contains("planner:episode:create") == true;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SelectEpisodeAsync(EpisodeCardViewModel? episode)
    {
        // Debounce: each call cancels the previous pending selection, so only the last card chosen
        // within 280 ms becomes SelectedEpisode.
        _pendingSelectCts?.Cancel();
        _pendingSelectCts = new System.Threading.CancellationTokenSource();
        var token = _pendingSelectCts.Token;
        try
        {
            // A cancelled delay throws OperationCanceledException, which is swallowed, so a
            // superseded selection is silently dropped.
            await Task.Delay(280, token);
            SelectedEpisode = episode;
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // Cancelling first stops an earlier delayed selection from landing after the clear.
        _pendingSelectCts?.Cancel();
        SelectedEpisode = null;
    }

    [RelayCommand]
    private void OpenTaskBoard()
    {
        if (SelectedEpisode is null)
        {
            return;
        }

        _openTaskBoard(SelectedEpisode.ProjectId, SelectedEpisode.Name);
    }

    [RelayCommand]
    private void OpenSceneBoard()
    {
        if (SelectedEpisode is null)
        {
            return;
        }

        _openSceneBoard(SelectedEpisode.ProjectId, SelectedEpisode.Name);
    }

    [RelayCommand]
    private void OpenScenario()
    {
        // The same message is shown when nothing is selected and when the selected card has no
        // script file id.
        if (SelectedEpisode is null || string.IsNullOrWhiteSpace(SelectedEpisode.ScriptFileId))
        {
            ErrorMessage = "No script file linked to this episode.";
            return;
        }
        _openScenario?.Invoke(SelectedEpisode.ScriptFileId);
    }

    [RelayCommand]
    private void BeginCreate()
    {
        if (!CanCreateProject)
        {
            return;
        }

        CreateName = string.Empty;
        CreateDescription = string.Empty;
        CreateSeason = "1";
        CreateEpisode = "1";
        ShowCreateDialog = true;
    }

    [RelayCommand]
    private void CancelCreate()
    {
        ShowCreateDialog = false;
    }

    [RelayCommand]
    private async Task ConfirmCreateAsync()
    {
        if (string.IsNullOrWhiteSpace(CreateName))
        {
            ErrorMessage = "Project name is required.";
            return;
        }

        // Non-numeric or sub-1 input falls back to 1, so "0", "-2" and "abc" all become season 1.
        if (!int.TryParse(CreateSeason, out var season) || season < 1)
        {
            season = 1;
        }

        if (!int.TryParse(CreateEpisode, out var episode) || episode < 1)
        {
            episode = 1;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            await _services.ApiClient.CreateProjectAsync(new CreateProjectRequest
            {
                Name = CreateName.Trim(),
                Description = string.IsNullOrWhiteSpace(CreateDescription) ? null : CreateDescription.Trim(),
                DepartmentId = _services.DepartmentContext.ActiveDepartmentId,
                SeasonNumber = season,
                EpisodeNumber = episode,
            });

            // The dialog closes only on success; on failure it stays open with the entered values
            // intact.
            ShowCreateDialog = false;
            StatusMessage = "Project created.";
            await LoadAsync();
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
    private void BeginBulkCreate()
    {
        if (!CanCreateProject)
        {
            return;
        }

        BulkSeason = "1";
        BulkStartEpisode = "1";
        BulkCount = "1";
        BulkNamePrefix = "Episode";
        ShowBulkDialog = true;
    }

    [RelayCommand]
    private void CancelBulkCreate()
    {
        ShowBulkDialog = false;
    }

    [RelayCommand]
    private async Task ConfirmBulkCreateAsync()
    {
        // Each field falls back to 1 when it is unparsable or below 1.
        if (!int.TryParse(BulkSeason, out var season) || season < 1) season = 1;
        if (!int.TryParse(BulkStartEpisode, out var start) || start < 1) start = 1;
        if (!int.TryParse(BulkCount, out var count) || count < 1) count = 1;
        // The count is capped at 50, so "80" creates 50 projects and "-3" creates 1.
        count = Math.Min(count, 50);

        var prefix = string.IsNullOrWhiteSpace(BulkNamePrefix) ? "Episode" : BulkNamePrefix.Trim();

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Requests are sent one after another. With start 3, count 2 and prefix "Episode", the
            // names are "Episode 3" and "Episode 4". A failure stops the loop, skips the reload
            // and leaves the dialog open.
            for (var i = 0; i < count; i++)
            {
                var ep = start + i;
                await _services.ApiClient.CreateProjectAsync(new CreateProjectRequest
                {
                    Name = $"{prefix} {ep}",
                    DepartmentId = _services.DepartmentContext.ActiveDepartmentId,
                    SeasonNumber = season,
                    EpisodeNumber = ep,
                });
            }

            ShowBulkDialog = false;
            StatusMessage = $"{count} episode(s) created.";
            await LoadAsync();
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
    private async Task ToggleFavoriteAsync(EpisodeCardViewModel? card)
    {
        if (card is null) return;

        try
        {
            // The local flag flips only after the API call returns, so a failed call leaves the
            // card unchanged.
            if (card.IsFavorite)
            {
                await _services.ApiClient.RemoveProjectFavoriteAsync(card.ProjectId);
                card.IsFavorite = false;
            }
            else
            {
                await _services.ApiClient.AddProjectFavoriteAsync(card.ProjectId);
                card.IsFavorite = true;
            }

            // Mirrors the flag into the cache so a later rebuild, which creates new cards, keeps
            // the new state.
            var project = _allProjects.FirstOrDefault(p => p.Id == card.ProjectId);
            if (project is not null)
            {
                project.IsFavorite = card.IsFavorite;
            }

            // Under "all" the card is already updated in place, so a rebuild is needed only when
            // the favorite filter could now exclude it.
            if (FavoriteFilter != "all")
            {
                ApplyFilters();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ActivateProjectAsync(EpisodeCardViewModel? card)
    {
        // Only passive cards can be activated; other cards are ignored.
        if (card is null || !card.IsPassive) return;

        try
        {
            var updated = await _services.ApiClient.UpdateProjectAsync(card.ProjectId,
                new UpdateProjectRequest { IsPassive = false });

            var index = _allProjects.FindIndex(p => p.Id == card.ProjectId);
            // Replaces the cached project with the server's returned copy. If the id is missing,
            // the cache is left as is, but stats and filters are still refreshed.
            if (index >= 0) _allProjects[index] = updated;

            StatusMessage = $"{updated.Name} activated.";
            // Stats are recomputed before rebuilding so the status option counts reflect the
            // change. Under the "active" filter, the card now appears in the list.
            RefreshSummaryStats();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenEpisodeWithDefaultView(EpisodeCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        // Default view is the task board (Kanban). Go directly to it.
        _pendingSelectCts?.Cancel();
        // Selection is cleared before navigating, and any pending delayed selection is cancelled
        // first so it cannot set it again.
        SelectedEpisode = null;
        _openTaskBoard(card.ProjectId, card.Name);
    }

    [RelayCommand]
    private void OpenEpisodeBoard(EpisodeCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        _pendingSelectCts?.Cancel();
        SelectedEpisode = null;
        _openTaskBoard(card.ProjectId, card.Name);
    }

    [RelayCommand]
    private void OpenEpisodeScenes(EpisodeCardViewModel? card)
    {
        if (card is null)
        {
            return;
        }

        // Selection here is immediate, without the delay used by SelectEpisodeAsync.
        SelectedEpisode = card;
        _openSceneBoard(card.ProjectId, card.Name);
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;

        try
        {
            // The department id is read at call time, so a reload follows the current active
            // department.
            var projects = await _services.ApiClient.ListProjectsAsync(_services.DepartmentContext.ActiveDepartmentId);
            _allProjects = projects;
            RefreshSummaryStats();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
            // ApplyFilters raised IsEmpty while IsLoading was still true, so it is raised again
            // now that loading has ended.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void RefreshSummaryStats()
    {
        // Completed projects count only as completed, whatever their passive flag, so active,
        // pending and completed add up to the total; for example, 10 projects with 3 completed and
        // 2 passive-not-completed give 5, 2 and 3.
        TotalProjectCount = _allProjects.Count;
        ActiveProjectCount = _allProjects.Count(p => !p.IsPassive && !p.IsCompleted);
        PendingProjectCount = _allProjects.Count(p => p.IsPassive && !p.IsCompleted);
        CompletedProjectCount = _allProjects.Count(p => p.IsCompleted);

        // Indexes follow the StatusFilterOptions order: all, active, passive, completed.
        StatusFilterOptions[0].Count = TotalProjectCount;
        StatusFilterOptions[1].Count = ActiveProjectCount;
        StatusFilterOptions[2].Count = PendingProjectCount;
        StatusFilterOptions[3].Count = CompletedProjectCount;
    }

    private void ApplyFilters()
    {
        var query = SearchText.Trim();
        IEnumerable<Project> filtered = _allProjects;

        // Matches on name, description, or the tokens "s{season}", "b{episode}" or "e{episode}".
        // Matching is by substring, so "e1" also matches episode 12, and "s2" matches season 2 or
        // 20.
        if (query.Length > 0)
        {
            filtered = filtered.Where(p =>
                p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || (p.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                || $"s{p.SeasonNumber}".Contains(query, StringComparison.OrdinalIgnoreCase)
                || $"b{p.EpisodeNumber}".Contains(query, StringComparison.OrdinalIgnoreCase)
                || $"e{p.EpisodeNumber}".Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // Status and favorite filters narrow the already searched sequence; nothing is evaluated
        // until the cards are built.
        filtered = StatusFilter switch
        {
            "active" => filtered.Where(p => !p.IsPassive && !p.IsCompleted),
            "passive" => filtered.Where(p => p.IsPassive && !p.IsCompleted),
            "completed" => filtered.Where(p => p.IsCompleted),
            _ => filtered,
        };

        filtered = FavoriteFilter switch
        {
            "favorites" => filtered.Where(p => p.IsFavorite),
            "nonfavorites" => filtered.Where(p => !p.IsFavorite),
            _ => filtered,
        };

        // Season and episode numbers below 1 sort as 1, so 0 and 1 share a position. Ties are
        // broken by name, ignoring case.
        IEnumerable<Project> sorted = SortBy switch
        {
            "episode_desc" => filtered
                .OrderByDescending(p => Math.Max(1, p.SeasonNumber))
                .ThenByDescending(p => Math.Max(1, p.EpisodeNumber))
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            "name" => filtered.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            _ => filtered
                .OrderBy(p => Math.Max(1, p.SeasonNumber))
                .ThenBy(p => Math.Max(1, p.EpisodeNumber))
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
        };

        // Fresh card instances are built on every rebuild, so selection marks from old cards do
        // not carry over and must be set again below.
        var cards = sorted.Select(p => new EpisodeCardViewModel(p)).ToList();

        // Mark the new cards that match the current selection.
        if (SelectedEpisode is not null)
        {
            // Matches by ProjectId, because the selected card is an instance from an earlier
            // rebuild.
            foreach (var card in cards.Where(c => c.ProjectId == SelectedEpisode.ProjectId))
            {
                card.IsSelected = true;
            }
        }

        // Both collections are cleared, but only one is refilled, so the other stays empty until
        // the view mode changes.
        SeasonGroups.Clear();
        FlatEpisodes.Clear();

        if (ShowSeasonGroups)
        {
            // Groups are ordered by ascending season even when sorting is episode_desc. Within a
            // group, cards keep the order of the sorted sequence.
            var groups = cards
                .GroupBy(c => c.SeasonNumber)
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                SeasonGroups.Add(new SeasonGroupViewModel(group.Key, group.ToList()));
            }
        }
        else
        {
            foreach (var card in cards)
            {
                FlatEpisodes.Add(card);
            }
        }

        // These computed properties depend on the rebuilt collections and on SearchText, so they
        // are raised after every rebuild.
        OnPropertyChanged(nameof(ShowSeasonGroups));
        OnPropertyChanged(nameof(ShowFlatList));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(VisibleProjectCount));

        // If the selected project is no longer visible, selection moves to the first visible card,
        // or to null when nothing is shown; this triggers OnSelectedEpisodeChanged.
        if (SelectedEpisode is not null && !EnumerateCards().Any(e => e.ProjectId == SelectedEpisode.ProjectId))
        {
            SelectedEpisode = EnumerateCards().FirstOrDefault();
        }
    }

    /// <summary>
    /// Returns a live view over the collections rather than a snapshot, so results reflect their
    /// contents at enumeration time.
    /// </summary>
    private IEnumerable<EpisodeCardViewModel> EnumerateCards()
    {
        if (ShowSeasonGroups)
        {
            return SeasonGroups.SelectMany(g => g.Episodes);
        }

        return FlatEpisodes;
    }

    /// <summary>
    /// Shared by SelectEpisodeAsync, ClearSelection and the open commands, so any of them can
    /// cancel a pending delayed selection.
    /// </summary>
    private System.Threading.CancellationTokenSource? _pendingSelectCts;

    /// <summary>
    /// Each string filter change rebuilds all cards from the cache.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilters();
    partial void OnFavoriteFilterChanged(string value) => ApplyFilters();
    partial void OnStatusFilterChanged(string value) => ApplyFilters();
    partial void OnGroupByChanged(string value)
    {
        OnPropertyChanged(nameof(ShowSeasonGroups));
        OnPropertyChanged(nameof(ShowFlatList));
        ApplyFilters();
    }
    partial void OnSortByChanged(string value) => ApplyFilters();

    /// <summary>
    /// Marks only the cards in the currently shown collection, comparing ProjectId so a rebuilt
    /// card of the same project stays marked.
    /// </summary>
    partial void OnSelectedEpisodeChanged(EpisodeCardViewModel? value)
    {
        foreach (var card in EnumerateCards())
        {
            card.IsSelected = value is not null && card.ProjectId == value.ProjectId;
        }

        OnPropertyChanged(nameof(HasSelectedEpisode));
        OnPropertyChanged(nameof(ShowDetailPanel));
        OnPropertyChanged(nameof(ShowCompactDetail));
    }

    /// <summary>
    /// A null option is ignored, keeping the current filter value.
    /// </summary>
    partial void OnSelectedFavoriteFilterChanged(EpisodeFilterOption? value)
    {
        if (value is not null)
        {
            FavoriteFilter = value.Value;
        }
    }

    partial void OnSelectedStatusFilterChanged(EpisodeFilterOption? value)
    {
        if (value is not null)
        {
            StatusFilter = value.Value;
        }
    }

    partial void OnSelectedGroupByChanged(EpisodeFilterOption? value)
    {
        if (value is not null)
        {
            GroupBy = value.Value;
        }
    }

    partial void OnSelectedSortByChanged(EpisodeFilterOption? value)
    {
        if (value is not null)
        {
            SortBy = value.Value;
        }
    }
}
