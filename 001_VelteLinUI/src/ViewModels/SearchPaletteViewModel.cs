/*
 * Drives the search overlay. OpenSearch refreshes the layout flags and shows the overlay.
 * SearchAsync sends the trimmed query to the API and replaces the results. SelectResult turns a
 * chosen hit into a shell intent and closes the overlay. IsBusy blocks overlapping searches, and a
 * failed search shows a toast and leaves the earlier results in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.Modules;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// The search overlay (Ctrl/Cmd+K): searches messages, DMs, files, users and tasks and opens the
/// chosen hit through the shell's intents.
/// </summary>
public sealed partial class SearchPaletteViewModel : ViewModelBase
{
    /// <summary>Shorter queries are not sent.</summary>
    public const int MinQueryLength = 2;

    private readonly IShellHost _host;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _query = string.Empty;

    public SearchPaletteViewModel(IShellHost host)
    {
        _host = host;
        // The same layout state object is kept; the compact flags read its current value.
        Layout = host.Services.GetLayoutState();
    }

    public LayoutState Layout { get; }

    public bool IsCompactLayout => Layout.IsCompact;

    public bool IsWideLayout => !IsCompactLayout;

    public ObservableCollection<SearchHitItemViewModel> Results { get; } = [];

    [RelayCommand]
    private void OpenSearch()
    {
        // Re-raised on each open because these flags only re-read the layout when notified.
        OnPropertyChanged(nameof(IsCompactLayout));
        OnPropertyChanged(nameof(IsWideLayout));
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task SearchAsync()
    {
        var query = Query.Trim();
        // For example, " a " trims to "a", length 1, and is ignored; so is any call while a search
        // is running.
        if (query.Length < MinQueryLength || IsBusy)
            return;
        IsBusy = true;
        try
        {
            var response = await _host.Services.ApiClient.SearchAsync(query);
            // Results are cleared only once a response has arrived.
            Results.Clear();
            foreach (var hit in response.Hits)
                Results.Add(new SearchHitItemViewModel(hit));
        }
        catch (Exception ex)
        {
            _host.ShowToast(ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Opens the hit where it lives: its channel, the DM, the file, the user's DM or the
    /// task on its board.</summary>
    [RelayCommand]
    private void SelectResult(SearchHitItemViewModel? hit)
    {
        if (hit is null)
            return;
        // Null when no user is signed in; then the sender is always chosen below.
        var me = _host.Services.AuthService.CurrentUser?.Id;
        switch (hit.EntityType)
        {
            // A message hit without a channel id falls through to the default case.
            case "message" when hit.ChannelId is { } channelId:
                _host.Dispatch(ShellIntents.ChannelOpen, channelId);
                break;
            case "dm_message":
                // Opens the DM with the other party: the recipient if the current user sent it,
                // otherwise the sender.
                _host.Dispatch(ShellIntents.DmOpen, hit.SenderId == me ? hit.RecipientId : hit.SenderId);
                break;
            case "file":
                _host.Dispatch(ShellIntents.FileOpen, hit.EntityId);
                break;
            case "user":
                _host.Dispatch(ShellIntents.DmOpen, hit.EntityId);
                break;
            // A task hit without a project id is left unhandled.
            case "task" when hit.ProjectId is { } projectId:
                _host.Dispatch(ShellIntents.TaskOpen, new OpenTaskBoardIntent(projectId, null, hit.EntityId));
                break;
            default:
                // An unhandled hit returns without closing the overlay.
                return;
        }
        IsOpen = false;
    }
}
