/*
 * View model for an episodes page that groups projects into season tabs and shows the chosen
 * season's episodes as cards and calendar items. It also hosts an inline content-only task board
 * editor and a per-episode production detail. LoadExtrasAsync fills per-project caches for content
 * tasks, stops, task videos and subtitle languages, and CreateCard reads those caches when it
 * builds each card. RebuildCards builds the season tabs and picks a season. Each change to
 * SelectedSeason runs OnSelectedSeasonChanged, which refills Cards with that season's episodes.
 * The editor and the detail load are owned here and are released by DisposeAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.ViewModels.Components;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.ViewModels.Pages;

public partial class EpisodesListViewModel : ProjectListViewModel, IAsyncDisposable
{
    /// <summary>
    /// Receives the project id and name; only OpenSceneBoard calls it, and only for the currently
    /// selected project.
    /// </summary>
    private readonly Action<string, string> _openSceneBoard;
    private readonly Action<string>? _openScenario;

    public TimelineCalendarViewModel EpisodeCalendar { get; }
    /// <summary>
    /// Null means no season is chosen, and RebuildSeasonEpisodes then leaves Cards empty. Every
    /// change runs OnSelectedSeasonChanged, which rebuilds the cards.
    /// </summary>
    [ObservableProperty] private int? _selectedSeason;
    [ObservableProperty] private bool _showCalendarDialog;

    [RelayCommand]
    private void OpenCalendarDialog()
    {
        ShowCalendarDialog = true;
    }

    [RelayCommand]
    private void CloseCalendarDialog()
    {
        ShowCalendarDialog = false;
    }

    /// <summary>
    /// Alias of the base Cards collection, so season filtering is shown through the same collection
    /// the base class manages.
    /// </summary>
    public ObservableCollection<ProjectCardViewModel> SeasonEpisodes => Cards;
    public ObservableCollection<EpisodesListSeasonTabViewModel> SeasonTabs { get; } = [];
    public bool HasSeasonTabs => SeasonTabs.Count > 0;

    public EpisodesListSeasonTabViewModel? SelectedSeasonTab
    {
        // Derived on each read from SelectedSeason rather than stored, so it cannot drift; change
        // notifications for it are raised by hand.
        get => SeasonTabs.FirstOrDefault(t => t.SeasonNumber == SelectedSeason);
        // Null assignments are ignored, so a tab control that clears its selection does not clear
        // the season.
        set
        {
            if (value is not null)
            {
                SelectedSeason = value.SeasonNumber;
            }
        }
    }

    /// <summary>
    /// For example, season 3 gives "Sezon 03"; with no season the generic label is used.
    /// </summary>
    public string SeasonSummary => SelectedSeason is { } s ? $"Sezon {s:00}" : "Bölümler";

    public string EpisodeCountLabel => $"{Cards.Count} bölüm";
    public override bool ShowCreateEpisodeFields => true;

    /// <summary>
    /// Wrapper over SelectedProject; any selected card of another type reads as null.
    /// </summary>
    public EpisodesListCardViewModel? SelectedEpisode
    {
        get => SelectedProject as EpisodesListCardViewModel;
        set => SelectedProject = value;
    }

    /// <summary>
    /// Cache keyed by project id with ordinal comparison. It is rebuilt on each LoadExtrasAsync and
    /// read by CreateCard.
    /// </summary>
    private readonly Dictionary<string, List<ProjectSubtitleLanguage>> _subtitleLanguagesByProject =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by task id, not project id. It holds scripts, music and subtitles tasks, and
    /// OnEpisodeContentTaskSaved also writes to it.
    /// </summary>
    private readonly Dictionary<string, ProjectTask> _contentTasks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<ProjectStop>> _stopsByProject = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<TaskVideo>> _videosByProject = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string _productionSettingsMessage = "";

    public EpisodesListViewModel(
        AppServices services,
        Action<string, string, string> openTaskBoard,
        Action<string, string> openSceneBoard,
        Action<string>? openScenario = null,
        Action<string>? openVideo = null)
        : base(services, openTaskBoard)
    {
        // The count label depends on Cards, so it is re-announced on every collection change.
        Cards.CollectionChanged += (_, _) => OnPropertyChanged(nameof(EpisodeCountLabel));
        _openSceneBoard = openSceneBoard;
        _openScenario = openScenario;
        _openVideo = openVideo;
        // Assigned to the backing field, so OnPreferLatestVideoChanged does not run during
        // construction.
        _preferLatestVideo = services.AppSettings?.ProductionOverviewLatestVideo ?? false;
        // Picking a calendar item closes the dialog first and then opens the task board with null
        // as the third argument.
        EpisodeCalendar = new TimelineCalendarViewModel(item =>
        {
            CloseCalendarDialog();
            openTaskBoard(item.Id, item.GroupTitle, null);
        });
        // The returned task is discarded, so the constructor returns before loading finishes.
        _ = LoadAsync();      
    }

    [RelayCommand]
    private void SelectSeason(EpisodesListSeasonTabViewModel? tab)
    {
        if (tab is not null) SelectedSeason = tab.SeasonNumber;
    }

    public TaskBoardViewModel? EpisodeEditor
    {
        get;
        set
        {
            // Reference comparison; each real change also announces ShowEpisodeEditor.
            if (field == value) return;
            OnPropertyChanging(); OnPropertyChanging(nameof(ShowEpisodeEditor));
            field = value;
            OnPropertyChanged(); OnPropertyChanged(nameof(ShowEpisodeEditor));
        }
    }
    public bool ShowEpisodeEditor => EpisodeEditor is not null;

    /// <summary>
    /// Returns true when nothing is unsaved. Otherwise it writes guidance messages into the editor
    /// and returns false, which blocks both switching episodes and closing.
    /// </summary>
    private bool CanLeaveEpisodeEditor()
    {
        if (EpisodeEditor?.HasUnsavedContent != true) return true;
        EpisodeEditor.ContentErrorMessage =
            "Bölüm değiştirmeden veya paneli kapatmadan önce değişiklikleri kaydedin; yorum taslağını gönderin ya da temizleyin.";
        if (EpisodeEditor.ShowContentViewer)
            EpisodeEditor.ContentViewerMessage = "Önce değişiklikleri kaydedin veya atın.";
        return false;
    }

    [RelayCommand]
    private async Task SelectEpisodeAsync(ProjectCardViewModel? episode)
    {
        // Ignored on the production overview page and when the same episode is already open in the
        // editor.
        if (episode is null ||
            IsProductionOverviewPage ||
            EpisodeEditor?.ProjectId == episode.ProjectId) return;
        if (!CanLeaveEpisodeEditor()) return;
        // The old editor is released first, so its save handler is detached and it is disposed
        // before a new one replaces it.
        await ReleaseEpisodeEditorAsync();
        SelectedEpisode = episode as EpisodesListCardViewModel;
        // Raised explicitly because SelectedEpisode only wraps SelectedProject.
        OnPropertyChanged(nameof(SelectedEpisode));
        EpisodeEditor = new TaskBoardViewModel(
            Services,
            episode.ProjectId,
            episode.Name,
            () => CloseEpisodeEditorCommand.Execute(null),
            initialView: "content",
            contentOnly: true);
        // Saves made in the editor flow back into the cached tasks and cards through
        // OnEpisodeContentTaskSaved.
        EpisodeEditor.ContentTaskSaved += OnEpisodeContentTaskSaved;
    }

    [RelayCommand]
    private void OpenEpisodeWithDefaultView(ProjectCardViewModel? episode)
    {
        if (episode is null) return;
        // Selection is cleared before the full board opens, so no card stays highlighted.
        SelectedProject = null;
        OpenTaskBoard(episode);
    }

    [RelayCommand]
    private void OpenContent() => OpenTaskBoard(SelectedProject, "content");

    [RelayCommand]
    private void OpenTaskBoardView() => OpenTaskBoard(SelectedProject);

    [RelayCommand]
    private void OpenSceneBoard()
    {
        if (SelectedProject is { } project) _openSceneBoard(project.ProjectId, project.Name);
    }

    [RelayCommand]
    private void OpenEpisodeContent(ProjectCardViewModel? episode)
    {
        if (episode is null) return;
        SelectedProject = null;
        OpenTaskBoard(episode, "content");
    }

    [RelayCommand]
    private async Task CloseEpisodeEditorAsync()
    {
        if (!CanLeaveEpisodeEditor()) return;
        await ReleaseEpisodeEditorAsync();
        SelectedEpisode = null;
        // Reloads after closing so the cards reflect edits made in the editor.
        await RefreshAsync();
    }

    private async Task ReleaseEpisodeEditorAsync()
    {
        // The property is cleared before the dispose is awaited, so the UI hides the editor at
        // once and a re-entrant call sees null.
        var editor = EpisodeEditor;
        EpisodeEditor = null;
        if (editor is not null)
        {
            editor.ContentTaskSaved -= OnEpisodeContentTaskSaved;
            await editor.DisposeAsync();
        }
    }

    protected override async Task LoadExtrasAsync(IReadOnlyList<Project> projects)
    {
        // These loaders run one after another, and each clears its own cache. Subtitle languages
        // are then fetched in parallel, one request per project.
        await LoadEpisodeMetadataAsync(projects);
        await LoadStopsForProjectsAsync(projects);
        await LoadTaskVideosAsync(projects);
        _subtitleLanguagesByProject.Clear();
        if (projects.Count == 0)
        {
            return;
        }

        foreach (var (projectId, languages) in await Task.WhenAll(projects.Select(async project =>
                 {
                     try
                     {
                         var response = await Services.ApiClient
                             .ListProjectSubtitleLanguagesAsync(project.Id);
                         return (project.Id, response);
                     }
                     catch
                     {
                         // A failed request becomes an empty list, so one project's failure does
                         // not fail the whole load.
                         return (project.Id, new List<ProjectSubtitleLanguage>());
                     }
                 })))
        {
            _subtitleLanguagesByProject[projectId] = languages;
        }
    }

    protected override bool MatchesSearch(Project project, string query)
    {
        return base.MatchesSearch(project, query) ||
               FormatEpisodeBadge(project).Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    protected override IEnumerable<Project> OrderProjects(IEnumerable<Project> projects)
    {
        // Episode numbers below 1 sort as 1, and ties are ordered by name ignoring case; episodes
        // numbered 0 and 1 therefore both sort by name.
        return projects.OrderBy(p => Math.Max(1, p.EpisodeNumber)).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
    }

    protected override ProjectCardViewModel CreateCard(Project project)
    {
        // Projects missing from a cache pass null to the card for that data.
        _subtitleLanguagesByProject.TryGetValue(project.Id, out var subtitleLanguages);
        _stopsByProject.TryGetValue(project.Id, out var stops);
        _videosByProject.TryGetValue(project.Id, out var videos);
        var card = new EpisodesListCardViewModel(project, subtitleLanguages, stops, videos, _openVideo)
        {
            ThumbnailServices = Services
        };
        // Content status comes from _contentTasks, and the shown video follows the current
        // PreferLatestVideo setting.
        card.ApplyContentMetadata(project, _contentTasks);
        card.ApplyVideoSelection(PreferLatestVideo);
        return card;
    }

    protected override void OnProjectsCleared()
    {
        EpisodeCalendar.SetItems([]);
        SeasonTabs.Clear();
        SelectedSeason = null;
    }

    protected override void RebuildCards(IReadOnlyList<Project> matches, bool preserveGrouping)
    {
        // Groups matches by clamped season in ascending order and records one tab per season with
        // its episode count.
        var tabs = matches.GroupBy(GetProjectSeason).OrderBy(g => g.Key)
            .Select(g => new { Season = g.Key, Count = g.Count() }).ToList();
        SeasonTabs.Clear();
        foreach (var t in tabs) SeasonTabs.Add(new EpisodesListSeasonTabViewModel(t.Season, t.Count));
        OnPropertyChanged(nameof(HasSeasonTabs));
        OnPropertyChanged(nameof(SelectedSeasonTab));
        // With no matches the season becomes null. The explicit rebuild also covers the case where
        // it was already null, so no change handler runs.
        if (tabs.Count == 0) { SelectedSeason = null; RebuildSeasonEpisodes(matches); return; }
        // The current season is kept only when preserveGrouping is set and a tab for that season
        // still exists; otherwise the lowest season is chosen. For example, tabs 1, 2 and 4 with
        // season 3 selected fall back to 1.
        var preserved = preserveGrouping && SelectedSeason.HasValue && tabs.Any(s => s.Season == SelectedSeason);
        SelectedSeason = preserved ? SelectedSeason : tabs[0].Season;
        // Needed when SelectedSeason did not change; when it did, the change handler has already
        // rebuilt once using FilterProjects.
        RebuildSeasonEpisodes(matches);
    }

    private void RebuildSeasonEpisodes(IReadOnlyList<Project>? matches = null)
    {
        // With no matches supplied, which is the path the season change handler takes, the list is
        // refiltered through the base filter.
        matches ??= FilterProjects().ToList();
        // The id is captured before Cards is cleared, so the selection can be restored onto the
        // newly created card objects.
        var selectedId = SelectedProject?.ProjectId;
        Cards.Clear();
        if (!SelectedSeason.HasValue)
        {
            EpisodeCalendar.SetItems([]);
            SelectedProject = null;
            OnPropertyChanged(nameof(SelectedEpisode));
            NotifyEmptyState();
            return;
        }

        var episodes = OrderProjects(matches.Where(p => GetProjectSeason(p) == SelectedSeason)).ToList();
        EpisodeCalendar.SetItems(episodes.Select(TimelineCalendarItem.FromEpisode));
        foreach (var episode in episodes)
        {
            Cards.Add(CreateCard(episode));
        }

        RestoreSelection(selectedId);

        OnPropertyChanged(nameof(SelectedEpisode));
        NotifyEmptyState();
    }

    /// <summary>
    /// A season or episode below 1 counts as 1; for example, season 0 episode 7 gives the badge
    /// "S01 · E07".
    /// </summary>
    private static int GetProjectSeason(Project project) => Math.Max(1, project.SeasonNumber);
    private static string FormatEpisodeBadge(Project project) =>
        $"S{GetProjectSeason(project):00} · E{Math.Max(1, project.EpisodeNumber):00}";

    private async Task LoadEpisodeMetadataAsync(IReadOnlyList<Project> projects)
    {
        _contentTasks.Clear();
        // The overview page does not use content tasks, so no requests are made there.
        if (IsProductionOverviewPage) return;
        // Collects the scripts, music and subtitles task ids, dropping blank ones and duplicates.
        var ids = projects.SelectMany(p => new[] { p.ScriptsTaskId, p.MusicTaskId, p.SubtitlesTaskId })
            .Where(id => !string.IsNullOrWhiteSpace(id)).Cast<string>().Distinct();
        // Fetches in batches of four concurrent requests. Failed fetches return null and are
        // dropped by OfType.
        foreach (var chunk in ids.Chunk(4))
        {
            var tasks = await Task.WhenAll(chunk.Select(async id =>
            {
                try { return await Services.ApiClient.GetTaskAsync(id); }
                catch { return null; }
            }));
            foreach (var task in tasks.OfType<ProjectTask>()) _contentTasks[task.Id] = task;
        }
    }

    private void OnEpisodeContentTaskSaved(ProjectTask task, Project project)
    {
        // Updates the cache and then reapplies metadata to every card of that project. It also
        // copies the task ids onto the cached project, so cards built later use the new ids.
        _contentTasks[task.Id] = task;
        foreach (var card in Cards.OfType<EpisodesListCardViewModel>().Where(c => c.ProjectId == project.Id))
        {
            card.ApplyContentMetadata(project, _contentTasks);
        }
        var cachedProject = AllProjects.FirstOrDefault(p => p.Id == project.Id);
        if (cachedProject is not null)
        {
            cachedProject.ScriptsTaskId = project.ScriptsTaskId;
            cachedProject.MusicTaskId = project.MusicTaskId;
            cachedProject.SubtitlesTaskId = project.SubtitlesTaskId;
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEpisodeList))]
    [NotifyPropertyChangedFor(nameof(StatusPanelToggleLabel))]
    [NotifyPropertyChangedFor(nameof(IsOverviewUnavailable))]
    private bool _showStatusPanel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresentationModeLabel))]
    private bool _showVideoArchive;

    [ObservableProperty]
    private bool _preferLatestVideo;

    /// <summary>
    /// Token source for the in-flight detail load. It is replaced on each open and is cancelled and
    /// disposed by CloseProductionDetail.
    /// </summary>
    private CancellationTokenSource? _detailLoad;

    public ProgressMatrixViewModel? ProductionDetail
    {
        get;
        set
        {
            if (field == value) return;
            OnPropertyChanging(); OnPropertyChanging(nameof(ShowProductionDetail));
            field = value;
            OnPropertyChanged(); OnPropertyChanged(nameof(ShowProductionDetail));
        }
    }

    public bool ShowProductionDetail => ProductionDetail is not null;
    private readonly Action<string>? _openVideo;

    [RelayCommand]
    private async Task OpenProductionDetailAsync(EpisodesListCardViewModel? card)
    {
        // Requires the status panel features. Any earlier detail and its load are cancelled before
        // this one starts.
        if (card is null || !CanShowStatusPanel) return;
        CloseProductionDetail();
        var load = _detailLoad = new CancellationTokenSource();
        var detail = new ProgressMatrixViewModel
        {
            Title = card.EpisodeBadge + " · " + card.Name,
            IsLoadingProgress = true,
            OpenProgressDetailCommand = new RelayCommand<ProgressMatrixRowViewModel>(row =>
            {
                if (row?.ProjectId == card.ProjectId) OpenEpisodeWithDefaultView(card);
            }),
            OpenProgressProjectCommand = new RelayCommand<ProgressMatrixRowViewModel>(row =>
            {
                if (row?.ProjectId == card.ProjectId && row.CanOpenSettings) OpenEpisodeWithDefaultView(card);
            })
        };
        ProductionDetail = detail;
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var sections = Services.ApiClient.ListProjectSectionsAsync(card.ProjectId, load.Token);
            var tasks = Services.ApiClient.ListTasksAsync(card.ProjectId, cancellationToken: load.Token);
            await Task.WhenAll(sections, tasks);
            // Stops if the detail was closed or replaced while the requests were running.
            if (load.IsCancellationRequested || ProductionDetail != detail) return;
            // Falls back to a minimal project built from the card. When the project is found in
            // AllProjects, that cached object itself receives the sections.
            var project = AllProjects.FirstOrDefault(p => p.Id == card.ProjectId)
                          ?? new Project { Id = card.ProjectId, Name = card.Name, IsCompleted = card.IsCompleted };
            project.Sections = await sections;
            var me = Services.AuthService?.CurrentUser;
            // The predicate is true for a user holding the admin:access permission or for the
            // owner of the project.
            detail.SetProjects(new[] { project }, await tasks,
                p => me?.Permissions.Contains("admin:access", StringComparer.Ordinal) == true ||
                     (!string.IsNullOrWhiteSpace(me?.Id) && p.OwnerId == me.Id));
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (ProductionDetail == detail) detail.Error = "Task ilerlemesi yüklenemedi. Genel bakışa dönüp tekrar deneyin.";
        }
        finally
        {
            // The loading flag is cleared on every outcome, including cancellation.
            detail.IsLoadingProgress = false;
        }
    }

    [RelayCommand]
    private void CloseProductionDetail()
    {
        // Cancels before disposing, so a pending load observes cancellation.
        _detailLoad?.Cancel();
        _detailLoad?.Dispose();
        _detailLoad = null;
        ProductionDetail = null;
    }

    private async Task LoadStopsForProjectsAsync(IReadOnlyList<Project> projects)
    {
        _stopsByProject.Clear();
        // Only projects with the project.stops feature are queried. A failed project gets no cache
        // entry, and ErrorMessage ends up holding the last failure in project order.
        foreach (var (projectId, stops, error) in await Task.WhenAll(projects
                     .Where(p => p.EnabledFeatures.Contains("project.stops"))
                     .Select(async project =>
        {
            try
            {
                return (project.Id, await Services.ApiClient.ListProjectStopsAsync(project.Id), "");
            }
            catch (Exception ex)
            {
                return (project.Id, new List<ProjectStop>(), project.Name + ": duraklar yüklenemedi. " +
                    ex.Message);
            }
        })))
        {
            if (error.Length == 0)
            {
                _stopsByProject[projectId] = stops;
            }

            if (error.Length > 0)
            {
                ErrorMessage = error;
            }
        }
    }

    public bool IsProductionOverviewPage { get; init; }
    /// <summary>
    /// The list is hidden on the overview page and while the status panel is shown.
    /// </summary>
    public bool ShowEpisodeList => !IsProductionOverviewPage && !ShowStatusPanel;
    public bool IsOverviewUnavailable => IsProductionOverviewPage && !ShowStatusPanel;
    public string StatusPanelToggleLabel => ShowStatusPanel ? "Bölüm listesi" : "Üretim Genel Bakışı";
    public string PresentationModeLabel => ShowVideoArchive ? "Yönetim görünümü" : "Yatırımcı Sunumu";

    [RelayCommand]
    private async Task SaveProductionSettingsAsync()
    {
        var settings = Services.AppSettings;
        if (settings is null) return;
        // The preference is copied into settings before saving, and the message reports whether
        // the save succeeded.
        settings.ProductionOverviewLatestVideo = PreferLatestVideo;
        try
        {
            await settings.SaveAsync();
            ProductionSettingsMessage = "Ayar kaydedildi.";
        }
        catch (Exception)
        {
            ProductionSettingsMessage = "Ayar kaydedilemedi. Tekrar deneyin.";
        }
    }

    public DepartmentContext? FeatureContext => Services.DepartmentContext;

    /// <summary>
    /// All three features are required; a null context yields false.
    /// </summary>
    public bool CanShowStatusPanel =>
        FeatureContext?.HasFeature("project.stops") == true &&
        FeatureContext.HasFeature("project.production_overview") &&
        FeatureContext.HasFeature("project.list");

    /// <summary>
    /// Re-evaluates feature availability. When it is lost, the panel is hidden and any detail is
    /// closed.
    /// </summary>
    public void RefreshProductionAvailability()
    {
        OnPropertyChanged(nameof(CanShowStatusPanel));
        ToggleStatusPanelCommand.NotifyCanExecuteChanged();
        if (!CanShowStatusPanel)
        {
            ShowStatusPanel = false;
            CloseProductionDetail();
        }
    }

    [RelayCommand(CanExecute = nameof(CanShowStatusPanel))]
    private void ToggleStatusPanel()
    {
        // The guard repeats CanExecute in case the command's state is stale.
        if (CanShowStatusPanel) ShowStatusPanel = !ShowStatusPanel;
    }

    partial void OnShowStatusPanelChanged(bool value)
    {
        // Hiding the status panel also closes the calendar dialog.
        if (!value) CloseCalendarDialog();
    }

    partial void OnSelectedSeasonChanged(int? value)
    {
        // Marks exactly the matching tab as selected, or no tab when the value is null.
        foreach (var tab in SeasonTabs)
        {
            tab.IsSelected = value.HasValue && tab.SeasonNumber == value.Value;
        }

        OnPropertyChanged(nameof(SelectedSeasonTab));
        OnPropertyChanged(nameof(SeasonSummary));
        RebuildSeasonEpisodes();
    }

    partial void OnShowVideoArchiveChanged(bool value)
    {
        // Turning the archive off resets every card to its default video; turning it on changes
        // nothing.
        if (value) return;
        foreach (var card in Cards.OfType<EpisodesListCardViewModel>()) card.SelectedVideo = card.DefaultVideo;
    }

    partial void OnPreferLatestVideoChanged(bool value)
    {
        foreach (var card in Cards.OfType<EpisodesListCardViewModel>()) card.ApplyVideoSelection(value);
        // Clears the saved or failed message, since the new preference has not been saved yet.
        ProductionSettingsMessage = "";
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels any detail load and releases the editor, detaching its save handler.
        CloseProductionDetail();
        await ReleaseEpisodeEditorAsync();
    }
    private async Task LoadTaskVideosAsync(IReadOnlyList<Project> projects)
    {
        _videosByProject.Clear();
        // Availability is refreshed first, so videos are fetched only when all required features
        // are present. As with stops, the last failure wins.
        RefreshProductionAvailability();
        if (!CanShowStatusPanel) return;
        foreach (var (projectId, videos, error) in await Task.WhenAll(projects.Select(async project =>
        {
            try { return (project.Id, await Services.ApiClient.ListProjectTaskVideosAsync(project.Id), ""); }
            catch (Exception ex) { return (project.Id, new List<TaskVideo>(), project.Name + ": video arşivi yüklenemedi. " + ex.Message); }
        })))
        {
            if (error.Length == 0) _videosByProject[projectId] = videos;
            else ErrorMessage = error;
        }
    }
}
