/*
 * Loads the active department's projects through the API client into _allProjects, and derives the
 * visible Cards from that list by applying the search text, ordering and card creation. Every
 * change (loading, searching or a status update) rebuilds Cards through ApplyFilters, which
 * restores the selection by project id and raises the empty-state notifications. Subclasses
 * customise the flow through LoadExtrasAsync, MatchesSearch, OrderProjects, CreateCard,
 * RebuildCards and OnProjectsCleared. Creating a project reloads the whole list, while a status
 * change patches only the matching entry in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Ortak liste+arama+kart+oluştur+seçim davranışı; alt sınıflar endpoint'leri verir.</summary>
public abstract partial class ProjectListViewModel : ViewModelBase
{
    protected readonly AppServices Services;
    /// <summary>
    /// Receives the project id, the project name and an optional initial view; opening a board is
    /// left entirely to the caller that supplied this delegate.
    /// </summary>
    private readonly Action<string, string, string?> _openTaskBoard;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ProjectCardViewModel? _selectedProject;

    [ObservableProperty]
    private bool _showCreateDialog;

    [ObservableProperty]
    private string _createName = string.Empty;

    [ObservableProperty]
    private string _createDescription = string.Empty;

    [ObservableProperty]
    private string _createSeason = "1";

    [ObservableProperty]
    private string _createEpisode = "1";

    public ObservableCollection<ProjectCardViewModel> Cards { get; } = new();

    /// <summary>
    /// The unfiltered source list; Cards is always rebuilt from it and never edited on its own.
    /// </summary>
    private List<Project> _allProjects = new();

    protected ProjectListViewModel(AppServices services, Action<string, string, string?> openTaskBoard)
    {
        Services = services;
        _openTaskBoard = openTaskBoard;
    }

    /// <summary>Filtrelenmemiş tam listeyi alt sınıflar için sunar.</summary>
    protected IReadOnlyList<Project> AllProjects => _allProjects;

    public bool HasSelectedProject => SelectedProject is not null;

    /// <summary>
    /// False when no user is signed in, because the null-conditional yields null and null == true
    /// is false.
    /// </summary>
    public bool CanCreateProject =>
        Services.AuthService.CurrentUser?.Permissions.Contains("planner:episode:create") == true;

    public virtual bool ShowCreateEpisodeFields => false;

    /// <summary>
    /// These computed properties raise no change events themselves; NotifyEmptyState must be called
    /// whenever loading, the error or Cards change. An error hides both empty states.
    /// </summary>
    public bool IsEmpty => !IsLoading && _allProjects.Count == 0 && string.IsNullOrWhiteSpace(ErrorMessage);

    public bool ShowEmptySearch => !IsLoading && _allProjects.Count > 0 && Cards.Count == 0
                                   && string.IsNullOrWhiteSpace(ErrorMessage);

    [RelayCommand]
    protected async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void BeginCreate()
    {
        if (!CanCreateProject)
            return;
        // The form fields are reset on every open, so values left over from a cancelled attempt
        // are not carried into the next one.
        CreateName = string.Empty;
        CreateDescription = string.Empty;
        CreateSeason = "1";
        CreateEpisode = "1";
        ShowCreateDialog = true;
    }

    [RelayCommand]
    private void CancelCreate() => ShowCreateDialog = false;

    [RelayCommand]
    private async Task ConfirmCreateAsync()
    {
        // A missing permission produces the same name-required message as an empty name.
        if (!CanCreateProject || string.IsNullOrWhiteSpace(CreateName))
        {
            ErrorMessage = "Project name is required.";
            return;
        }

        // Geçersiz girilirse 1 varsay.
        if (!int.TryParse(CreateSeason, out var season) || season < 1)
            season = 1;
        // For example, "0", "-3" or "2a" all become 1.
        if (!int.TryParse(CreateEpisode, out var episode) || episode < 1)
            episode = 1;

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            await Services.ApiClient.CreateProjectAsync(new CreateProjectRequest
            {
                Name = CreateName.Trim(),
                Description = string.IsNullOrWhiteSpace(CreateDescription) ? null : CreateDescription.Trim(),
                DepartmentId = Services.DepartmentContext.ActiveDepartmentId,
                SeasonNumber = season,
                EpisodeNumber = episode,
            });
            // The dialog closes only after a successful call; on failure it stays open and shows
            // the exception message.
            ShowCreateDialog = false;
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
    private void ClearSelection() => SelectedProject = null;

    [RelayCommand]
    private Task SetActiveAsync(ProjectCardViewModel? card) => SetStatusAsync(card, false, false);

    [RelayCommand]
    private Task SetPassiveAsync(ProjectCardViewModel? card) => SetStatusAsync(card, true, false);

    [RelayCommand]
    private Task SetCompleteAsync(ProjectCardViewModel? card) => SetStatusAsync(card, false, true);

    /// <summary>
    /// Flag pairs are active (false, false), passive (true, false) and complete (false, true). The
    /// server's returned project replaces the local entry, and if its id is no longer in the list,
    /// the response is dropped.
    /// </summary>
    private async Task SetStatusAsync(ProjectCardViewModel? card, bool isPassive, bool isCompleted)
    {
        if (card is null)
            return;

        ErrorMessage = string.Empty;
        try
        {
            var updated = await Services.ApiClient.UpdateProjectAsync(card.ProjectId, new UpdateProjectRequest
            {
                IsPassive = isPassive,
                IsCompleted = isCompleted,
            });
            var index = _allProjects.FindIndex(p => p.Id == card.ProjectId);
            if (index >= 0)
                _allProjects[index] = updated;
            // Grouping is preserved so that a status change does not reset the layout a subclass
            // has built.
            ApplyFilters(preserveGrouping: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenProject(ProjectCardViewModel? card)
    {
        if (card is null)
            return;
        // The selection is cleared before navigating, so the list comes back without a stale
        // selection.
        SelectedProject = null;
        OpenTaskBoard(card);
    }

    [RelayCommand]
    private void OpenSelectedProject() => OpenTaskBoard(SelectedProject);

    protected void OpenTaskBoard(ProjectCardViewModel? card, string? initialView = null)
    {
        if (card is null)
            return;
        _openTaskBoard(card.ProjectId, card.Name, initialView);
    }

    protected async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = string.Empty;
        try
        {
            // The list is fetched for the department that is active at call time.
            var projects = await Services.ApiClient.ListProjectsAsync(Services.DepartmentContext.ActiveDepartmentId);
            _allProjects = projects;
            // Extras'ı Cards doldurmadan önce yükle.
            await LoadExtrasAsync(_allProjects);
            // A fresh load passes false so that subclasses can rebuild their grouping from
            // scratch.
            ApplyFilters(preserveGrouping: false);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            // On failure everything derived from the list is cleared, and subclasses reset their
            // own state through OnProjectsCleared.
            _allProjects = new List<Project>();
            Cards.Clear();
            SelectedProject = null;
            OnProjectsCleared();
        }
        finally
        {
            IsLoading = false;
            // This runs in finally because IsEmpty and ShowEmptySearch depend on IsLoading, which
            // has just changed.
            NotifyEmptyState();
        }
    }

    protected virtual Task LoadExtrasAsync(IReadOnlyList<Project> projects) => Task.CompletedTask;

    partial void OnSearchTextChanged(string value) => ApplyFilters(preserveGrouping: true);

    partial void OnSelectedProjectChanged(ProjectCardViewModel? value)
    {
        // The IsSelected flags are matched by id rather than by reference, because cards are
        // recreated on every rebuild.
        foreach (var card in Cards)
            card.IsSelected = value is not null && card.ProjectId == value.ProjectId;
        OnPropertyChanged(nameof(HasSelectedProject));
    }

    protected virtual bool MatchesSearch(Project project, string query)
        => project.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
           || (project.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    protected virtual IEnumerable<Project> OrderProjects(IEnumerable<Project> projects)
        => projects.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);

    protected virtual ProjectCardViewModel CreateCard(Project project) => new(project);

    protected virtual void OnProjectsCleared()
    {
    }

    protected void ApplyFilters(bool preserveGrouping)
    {
        var matches = FilterProjects().ToList();
        RebuildCards(matches, preserveGrouping);
        NotifyEmptyState();
    }

    protected IEnumerable<Project> FilterProjects()
    {
        var query = SearchText.Trim();
        // A search made only of whitespace trims to empty and returns the full list unfiltered.
        return query.Length > 0 ? _allProjects.Where(p => MatchesSearch(p, query)) : _allProjects;
    }

    protected virtual void RebuildCards(IReadOnlyList<Project> matches, bool preserveGrouping)
    {
        // The id is captured before clearing, because the new card instances replace the old ones;
        // if the selected project is filtered out, the selection becomes null.
        var selectedId = SelectedProject?.ProjectId;
        Cards.Clear();
        foreach (var project in OrderProjects(matches))
            Cards.Add(CreateCard(project));
        RestoreSelection(selectedId);
    }

    protected void RestoreSelection(string? projectId)
    {
        SelectedProject = projectId is null ? null : Cards.FirstOrDefault(c => c.ProjectId == projectId);
        // The flags are set explicitly because the change handler fires only when SelectedProject
        // actually changes, for example not when it stays null.
        foreach (var card in Cards)
            card.IsSelected = SelectedProject is not null && card.ProjectId == SelectedProject.ProjectId;
    }

    protected void NotifyEmptyState()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowEmptySearch));
    }
}
