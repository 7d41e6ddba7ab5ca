/*
 * Holds the bindable state of a meetings page: observable collections for invitations, agenda,
 * people, notes, reports, tasks and decisions, plus editor fields and command slots. Each field
 * marked [ObservableProperty] becomes a generated public property that raises PropertyChanged when
 * its value changes. The Has… properties are expression-bodied, so they are recomputed on every
 * read from ShowInvitation and the collections. Every command property starts null.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Pages;

public partial class MeetingsViewModel : WorkspaceItemViewModel
{
    public ObservableCollection<InvitationCard> Invitations { get; } = new();
    /// <summary>
    /// True only when ShowInvitation is set and at least one card exists. For example,
    /// ShowInvitation false with three invitations yields false.
    /// </summary>
    public bool HasInvitations => ShowInvitation && Invitations.Count > 0;
    public ObservableCollection<MeetingListItem> Past { get; } = new();
    public ObservableCollection<AgendaRow> Agenda { get; } = new();
    public ObservableCollection<MeetingPerson> People { get; } = new();
    public ObservableCollection<MeetingNote> Notes { get; } = new();
    public ObservableCollection<MeetingNoteProposal> Proposals { get; } = new();
    public ObservableCollection<MeetingInvitationLog> Revisions { get; } = new();

    /// <summary>
    /// Starts true, so invitations show by default.
    /// </summary>
    [ObservableProperty] private bool showInvitation = true;
    [ObservableProperty] private Meeting description = new();
    /// <summary>
    /// Null until a command is assigned, so a control bound to it has no action before then.
    /// </summary>
    [ObservableProperty] private IAsyncRelayCommand<string>? respondCommand;

    [ObservableProperty] private string notesPreview = string.Empty;
    [ObservableProperty] private bool hasError;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private IAsyncRelayCommand? refreshCommand;
    [ObservableProperty] private bool isBusy;
    /// <summary>
    /// Together with HasMultipleAgendaItems this splits agenda counts with no overlap: 0 rows makes
    /// both false, 1 row sets only this one, and 2 or more rows set only the next.
    /// </summary>
    public bool HasOneAgendaItem => Agenda.Count == 1;
    public bool HasMultipleAgendaItems => Agenda.Count > 1;
    /// <summary>
    /// Compares Caption exactly against the literal string. It is false when People is empty or no
    /// caption matches.
    /// </summary>
    public bool HasParticipants => People.Any(x => x.Caption == "参加者");

    [ObservableProperty] private bool isEditorOpen;
    [ObservableProperty] private bool isMeetingEditor;
    [ObservableProperty] private string editorHeading = string.Empty;
    [ObservableProperty] private IRelayCommand? closeEditorCommand;
    [ObservableProperty] private string editorTitle = string.Empty;
    [ObservableProperty] private string editorDescription = string.Empty;
    [ObservableProperty] private bool isCreateEditor;
    public ObservableCollection<Project> Projects { get; } = new();
    [ObservableProperty] private Project? editorProject;
    /// <summary>
    /// Start and end are each split into a nullable date part and time part, where null means that
    /// part is not chosen yet.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? startDay;
    [ObservableProperty] private TimeSpan? startTime;
    [ObservableProperty] private DateTimeOffset? endDay;
    [ObservableProperty] private TimeSpan? endTime;
    /// <summary>
    /// Defaults to an IANA time-zone id.
    /// </summary>
    [ObservableProperty] private string editorTimezone = "Asia/Tokyo";
    /// <summary>
    /// Default reminder lead time is 15 minutes.
    /// </summary>
    [ObservableProperty] private int reminderMinutes = 15;
    [ObservableProperty] private bool startNow = true;
    [ObservableProperty] private Meeting lifecycleDescription = new();

    [ObservableProperty] private bool isInviteEditor;
    public ObservableCollection<UserChoice> Invitees { get; } = new();

    [ObservableProperty] private bool isNotesEditor;
    [ObservableProperty] private string editorContent = string.Empty;
    [ObservableProperty] private IAsyncRelayCommand<EditorMode>? switchEditorCommand;
    [ObservableProperty] private IAsyncRelayCommand? saveCommand;

    [ObservableProperty] private IAsyncRelayCommand<MeetingPerson>? setCohostCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingPerson>? setParticipantCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingPerson>? transferHostCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingPerson>? removeParticipantCommand;

    [ObservableProperty] private IAsyncRelayCommand? confirmReportCommand;
    [ObservableProperty] private IAsyncRelayCommand<bool>? toggleReportCommand;
    [ObservableProperty] private IAsyncRelayCommand? addReportCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingReport>? saveReportCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingReport>? cancelReportCommand;
    [ObservableProperty] private IAsyncRelayCommand<MeetingReport>? removeReportCommand;
    [ObservableProperty] private IAsyncRelayCommand? refreshReportCommand;

    [ObservableProperty] private bool canTakeNotes;
    [ObservableProperty] private bool canTakeReports;

    [ObservableProperty] private bool canEditAgenda;
    [ObservableProperty] private bool showReportPanel;
    [ObservableProperty] private bool confirmedReport;

    /// <summary>
    /// Written with the full namespace so it means the model type rather than
    /// System.Threading.Tasks.Task.
    /// </summary>
    public ObservableCollection<VelteLin.Core.Models.Task> Tasks { get; } = new();
    public ObservableCollection<Decision> Decisions { get; } = new();

    [ObservableProperty] private bool canEditTasks;
    [ObservableProperty] private bool isAgendaEditor;
    public ObservableCollection<AgendaEditRow> AgendaEditor { get; } = new();
    /// <summary>
    /// Starts at 0, the first agenda row.
    /// </summary>
    [ObservableProperty] private int activeAgendaIndex;
    [ObservableProperty] private IRelayCommand<AgendaEditRow>? removeAgendaCommand;
    [ObservableProperty] private IRelayCommand? addAgendaCommand;
    [ObservableProperty] private bool isDecisionEditor;
    [ObservableProperty] private MeetingPerson? editorAssignee;
    [ObservableProperty] private DateTimeOffset? editorDueDay;
    [ObservableProperty] private bool isTaskEditor;
    public ObservableCollection<ProjectSection> Sections { get; } = new();
    [ObservableProperty] private ProjectSection? editorSection;

    /// <summary>
    /// Both stay null until a value is assigned.
    /// </summary>
    [ObservableProperty] private MeetingInvitationLog? latestCreationLog;
    [ObservableProperty] private MeetingLifecycleStatus? latestLifecycleAction;
}
