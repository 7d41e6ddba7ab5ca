/*
 * Declares the bindable state and commands for the chat page: sending with attachments, loading
 * and errors, a media viewer, creating projects, creating and editing channels with emoji pickers
 * and counters, editing and deleting messages, and read receipts. Fields marked ObservableProperty
 * get generated public properties that raise change notifications. The commands are get-only, so
 * they can be set only in an initializer or a constructor. Each dialog has its own Show flag, with
 * its draft values in the fields next to it.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Markdig;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;

namespace VelteLin.UI.ViewModels.Pages;

public partial class ChatViewModel : ViewModelBase
{
    public IAsyncRelayCommand SendMessageCommand { get; }
    [ObservableProperty] private bool _isSendingAttachments;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Created once with the view model and never replaced, so bindings to its members always reach
    /// the same instance.
    /// </summary>
    public MediaViewerOverlayViewModel MediaViewer { get; } = new();
    [ObservableProperty] private bool _showCreateProjectDialog;
    [ObservableProperty] private string _createProjectName = string.Empty;
    [ObservableProperty] private string _createProjectDescription = string.Empty;
    /// <summary>
    /// Computed on every read and true only for the two TV series project types. It raises no
    /// change notification itself, so a binding refreshes only when PropertyChanged is raised for
    /// this name.
    /// </summary>
    public bool ShowCreateProjectEpisodeFields => _pendingCreateProjectType is ProjectTypeEnum.TvSeries or ProjectTypeEnum.TvSeriesMotion;
    [ObservableProperty] private string _createProjectSeason = string.Empty;
    [ObservableProperty] private string _createProjectEpisode = string.Empty;

    public IAsyncRelayCommand ConfirmCreateProjectCommand { get; }
    public IRelayCommand CancelCreateProjectCommand { get; }

    [ObservableProperty] private bool _showCreateChannelDialog;
    [ObservableProperty] private string _newChannelName = string.Empty;
    [ObservableProperty] private string _newChannelIcon = string.Empty;
    public IRelayCommand ToggleCreateChannelEmojiPickerCommand { get; }
    [ObservableProperty] private bool _showCreateChannelEmojiPicker;
    public IRelayCommand<string> InsertCreateChannelEmojiCommand { get; }
    public IAsyncRelayCommand ConfirmCreateChannelCommand { get; }
    public IRelayCommand CancelCreateChannelCommand { get; }

    [ObservableProperty] private bool _showEditChannelDialog;
    public IRelayCommand CancelEditChannelCommand { get; }
    public IAsyncRelayCommand ConfirmEditChannelCommand { get; }
    /// <summary>
    /// False both when no channel is being edited (null) and when the channel being edited is a
    /// default one.
    /// </summary>
    public bool CanConfirmEditChannel => _channelToEdit is { IsDefault: false };
    [ObservableProperty] private string _editChannelName = string.Empty;
    private string _editChannelNameCounter = string.Empty;
    /// <summary>
    /// The setter is private and goes through SetProperty, which raises PropertyChanged only when
    /// the new string differs from the stored one, so views can only read it.
    /// </summary>
    public string EditChannelNameCounter
    {
        get => _editChannelNameCounter;
        private set => SetProperty(ref _editChannelNameCounter, value);
    }
    [ObservableProperty] private string _editChannelIcon = string.Empty;
    public IRelayCommand ToggleEditChannelEmojiPickerCommand { get; }
    [ObservableProperty] private bool _showEditChannelEmojiPicker;
    public IRelayCommand<string> InsertEditChannelEmojiCommand { get; }
    [ObservableProperty] private string _editChannelDescription = string.Empty;
    private string _editChannelDescriptionCounter = string.Empty;
    public string EditChannelDescriptionCounter
    {
        get => _editChannelDescriptionCounter;
        private set => SetProperty(ref _editChannelDescriptionCounter, value);
    }

    [ObservableProperty] private bool _showEditDialog;
    [ObservableProperty] private string _editDraft = string.Empty;
    public IAsyncRelayCommand ConfirmEditMessageCommand { get; }
    public IRelayCommand CancelEditMessageCommand { get; }

    [ObservableProperty] private bool _showDeleteMessageDialog;
    [ObservableProperty] private string _deleteMessagePrompt = "Vuoi eliminare questo messaggio?";
    public IAsyncRelayCommand ConfirmDeleteMessageCommand { get; }
    public IRelayCommand CancelDeleteMessageCommand { get; }

    [ObservableProperty] private bool _showReceiptsDialog;
    [ObservableProperty] private string _receiptsSummary = string.Empty;
    public IRelayCommand CloseReceiptsCommand { get; }
}
