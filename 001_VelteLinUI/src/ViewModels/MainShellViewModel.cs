using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.UI.Resources;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Overlays;
using Microsoft.Extensions.DependencyInjection;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// ViewModel in cui osservo MainWindowViewModel per traslare i cambi di stato verso MainPage.
/// </summary>
public partial class MainShellViewModel : ViewModelBase
{
    /// <summary>Dialog conferma uscita pausa (stato nel shell, non in MainWindowViewModel).</summary>
    [ObservableProperty]
    private bool _showBreakExitConfirm;

    /// <summary>Overlay impostazioni reparto.</summary>
    public DepartmentSettingsViewModel DepartmentSettings { get; }

    public UploadNamingViewModel UploadNaming { get; }

    /// <summary>Overlay supervisione.</summary>
    [ObservableProperty]
    private SupervisionProfileViewModel _supervisionProfile;

    /// <summary>
    /// Overlay chrome attivo (SelectionMenu, Pause, Login, …). Evita di collezionare direttamente gli overlay
    /// su _mainWindowViewModel e mantiene lo scoping Pages.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOverlayChrome))]
    private object _overlayChrome;

    /// <summary>True quando <see cref="OverlayChrome"/> e' non null. Usato dal Shell per nascondere
    /// il footer insieme all'overlay e lasciare MESSAGES/SETTINGS liberi.</summary>
    public bool HasOverlayChrome => OverlayChrome is not null;

    /// <summary>
    /// Dentro pausa il menu Sezioni va escluso dalle notifiche mostrate sulla finestra principale,
    /// altrimenti si sovrappone al dialog di conferma uscita pausa.
    /// </summary>
    public ObservableCollection<Type> ExcludedNotificationTypes
    {
        // The property hands out a new collection on every read, so binders only see a change when
        // PropertyChanged is raised for it, which the session handler does on IsOnBreak.
        get
        {
            // During a break the selection menu is excluded so its notification does not cover the
            // break exit confirmation dialog.
            if (Session.IsOnBreak)
                return new ObservableCollection<Type> { typeof(SelectionMenuViewModel) };

            return new ObservableCollection<Type>();
        }
    }

    /// <summary>
    /// Costruttore del ViewModel
    /// </summary>
    /// <param name="sp"></param>
    /// <param name="department"></param>
    /// <param name="uploadNaming"></param>
    /// <param name="supervisionProfile"></param>
    public MainShellViewModel(
        IServiceProvider sp,
        DepartmentSettingsViewModel department,
        UploadNamingViewModel uploadNaming,
        SupervisionProfileViewModel supervisionProfile)
        : base(sp)
    {
        // These overlays are injected once and kept for the shell's lifetime, while the chrome
        // overlay below follows the main window state.
        DepartmentSettings = department;
        UploadNaming = uploadNaming;
        SupervisionProfile = supervisionProfile;

        // Init from current state
        OverlayChrome = MainWindowViewModel.IpOptionsOverlay
            ?? MainWindowViewModel.SupervisionProfileOverlay
            ?? MainWindowViewModel.SelectionMenuOverlay
            ?? MainWindowViewModel.PauseOverlay
            ?? (object)MainWindowViewModel.LoginOverlay;

        // Seeds the dialog state, because the property change handler only mirrors later changes.
        ShowBreakExitConfirm = MainWindowViewModel.IsBreakExitConfirmVisible;

        // Subscribe to changes
        MainWindowViewModel.PropertyChanged += OnMainWindowPropertyChanged;
        // Both subscriptions keep this instance reachable from the main window and the session, so
        // Dispose has to remove them.
        Session.PropertyChanged += OnSessionPropertyChanged;
    }

    /// <summary>
    /// Segue le variazioni di stato della sessione applicativa utili a instradare le notifiche mentre l'operatore
    /// transita tra pausa e lavoro normale.
    /// </summary>
    /// <param name="sender">Sorgente dell'evento (la sessione osservata).</param>
    /// <param name="e">Proprietà modificata: basta <see cref="AppSessionState.IsOnBreak"/> per ricalcolare la lista.</param>
    private void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only IsOnBreak affects the exclusion list, so other session changes are ignored.
        if (e.PropertyName == nameof(AppSessionState.IsOnBreak))
            OnPropertyChanged(nameof(ExcludedNotificationTypes));
    }

    /// <summary>
    /// Risponde ai cambi su <see cref="MainWindowViewModel"/> condivisi con Shell/Pages, consentendo una sincronizzazione coerente degli overlay senza duplicare logic business.
    /// </summary>
    /// <param name="sender">Sorgente dell'evento (Main Window View Model).</param>
    /// <param name="e">Argomenti con la proprietà CLR modificata.</param>
    private void OnMainWindowPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // The dialog flag is mirrored on its own, so showing or hiding the confirmation never
        // recomputes the chrome overlay.
        if (e.PropertyName == nameof(MainWindowViewModel.IsBreakExitConfirmVisible))
        {
            ShowBreakExitConfirm = MainWindowViewModel.IsBreakExitConfirmVisible;
        }
        else
        {
            // Any other property change recomputes the chrome with the same priority as the
            // constructor: IP options, supervision, selection menu, pause, then login. For
            // example, with both pause and login set, pause is shown.
            OverlayChrome = MainWindowViewModel.IpOptionsOverlay
                ?? MainWindowViewModel.SupervisionProfileOverlay
                ?? MainWindowViewModel.SelectionMenuOverlay
                ?? MainWindowViewModel.PauseOverlay
                ?? (object)MainWindowViewModel.LoginOverlay;
        }
    }

    /// <summary>
    /// Cleanup to allow GC
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing only when disposing explicitly, so handlers no longer run against a
            // disposed shell.
            MainWindowViewModel.PropertyChanged -= OnMainWindowPropertyChanged;
            Session.PropertyChanged -= OnSessionPropertyChanged;
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Annulla la uscita pausa.
    /// </summary>
    [RelayCommand]
    private void DismissBreakExitConfirm()
    {
        // The dialog state belongs to the main window view model; the shell only forwards the
        // command and picks up the change through PropertyChanged.
        MainWindowViewModel.DismissBreakExitConfirmInt();
    }

    /// <summary>
    /// Confermo l'uscita da pausa
    /// </summary>
    [RelayCommand]
    private async Task ConfirmLeaveBreakAsync()
    {
        await MainWindowViewModel.ConfirmLeaveBreakAsync();
    }
}
