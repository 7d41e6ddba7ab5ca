using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using VelteLin.Lavora;
using VelteLin.UI.Models;
using VelteLin.UI.Resources;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Notifications.ToastOptions;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.UI.ViewModels.Pages;
using System;
using System.Threading;
using System.Threading.Tasks;
using VelteLin.UI.Models.Notifications.Supervisione;
using VelteLin.UI.ViewModels.Notifications.Supervisione;

namespace VelteLin.UI.ViewModels
{
    /// <summary>
    /// ViewModel principale della finestra che orchestra navigazione, stato operatore e overlay.
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private ViewModelBase _currentViewModel;

        [ObservableProperty]
        private bool _isInitializing = false;

        /// <summary>True quando va mostrato il prompt di attivazione delle notifiche di sistema.</summary>
        [ObservableProperty]
        private bool _showOsNotificationPrompt;

        /// <summary>Corpo riga del prompt (<see cref="Resources.Strings.DesktopNotificationPromptBody"/>).</summary>
        [ObservableProperty]
        private string _osNotificationPromptBody;

        /// <summary>Binding <see cref="ToggleSwitch"/>: non mostrare più il dialog.</summary>
        [ObservableProperty]
        private bool _osNotificationDontShowAgain;

        [ObservableProperty]
        private string _windowTitle;

        /// <summary>
        /// Costruttore del ViewModel principale e root della shell applicativa.
        /// </summary>
        public MainWindowViewModel(IServiceProvider serviceProvider) : base(serviceProvider)
        {
            // The method is async void and is not awaited: the constructor returns while the
            // network check is still running, and IsInitializing tells the view that startup is in
            // progress.
            SetUpMyStates();
            OsNotificationDontShowAgain = Settings.GetBool(SettingKeys.OsNotificationPromptDisabled);
            LicenseManager.Instance.LoadLicenseInfo();
            // The update check is deliberately not awaited; its own try/catch keeps a failure from
            // surfacing as an unobserved exception.
            _ = CheckForUpdatesAsync();
        }

        /// <summary>
        /// Costruttore senza parametri che usa i servizi dell'applicazione.
        /// </summary>
        public MainWindowViewModel()
            : this(App.Services)
        {
        }

        /// <summary>
        /// Verifica la connettività ai servizi critici e naviga verso la prima schermata adatta (pausa, login o menu).
        /// </summary>
        private async void SetUpMyStates()
        {
            IsInitializing = true;
            LogService.Log("[SetUp] INIZIO SetUpMyStates");

            // If parsing fails, ipApi stays null; the check below also treats a null address as
            // unreachable.
            System.Net.IPAddress.TryParse(NextSession.Instance.IpApi, out var ipApi);
            var pingApi = await NetworkHelper.IsLocalIpOnline(ipApi);
            if (pingApi == false || ipApi is null)
            {
                LogService.Log("[SetUp] API NON RAGGIUNGIBILE");
                var ipOptionsSetupOverlay = Services.GetRequiredService<IpOptionsViewModel>();
                NavigationHelper.ShowIpOptionsOverlay(ipOptionsSetupOverlay);
                // Initialization is cleared before returning, otherwise the view would stay in its
                // initializing state while the IP options overlay is shown.
                IsInitializing = false;
                return;
            }
            LogService.Log("[SetUp] API OK");

            var loginSyncService = Services.GetRequiredService<LoginSynchronizationService>();
            var activeResponsesTask = loginSyncService.RetrieveCurrentResponses();
            // The login sync gets at most 15 seconds; after that startup continues without waiting
            // for it.
            var loginTimeoutTask = Task.Delay(TimeSpan.FromSeconds(15));
            var loginOk = await Task.WhenAny(activeResponsesTask, loginTimeoutTask) == activeResponsesTask
                && activeResponsesTask.Status == TaskStatus.RanToCompletion;
            if (!loginOk)
            {
                // The abandoned task can still fail later; reading its Exception marks it observed
                // so it does not raise an unobserved task exception.
                _ = activeResponsesTask.ContinueWith(t => { LogService.Log($"[SetUp] Errore LoginSync: {t.Exception?.GetBaseException().Message}"); },
                    TaskContinuationOptions.OnlyOnFaulted);
                LogService.Log("[SetUp] TIMEOUT LoginSync - navigazione a Login");
            }

            LogService.Log($"[SetUp] AvailableUsers={NextSession.Instance.AvailableUsers.Count}");
            // Break time takes priority over login: an operator on break lands on the break screen
            // even if the user list is empty or the sync timed out.
            if (NextSession.Instance.IsBreakTime())
            {
                LogService.Log("[SetUp] → GoToBreakTime");
                LavoraFactory.Instance.GoToBreakTime();
            }
            else if (NextSession.Instance.AvailableUsers.Count == 0 || !loginOk)
            {
                LogService.Log("[SetUp] → GoToLogin");
                LavoraFactory.Instance.GoToLogin();
            }
            else
            {
                LogService.Log("[SetUp] → GoToMenu");
                LavoraFactory.Instance.GoToMenu();
            }

            LogService.Log("[SetUp] IsInitializing=false");
            IsInitializing = false;
        }

        /// <summary>
        /// Interroga <c>/api/appversion/current</c> e mostra un alert non bloccante se la versione installata è vecchia.
        /// Silenzioso: se l'API non è raggiungibile o PackageCode non è impostato, non disturba l'utente.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            try
            {
                var updateSvc = Services.GetRequiredService<UpdateCheckService>();
                var info = await updateSvc.GetLatestVersionAsync(CancellationToken.None);
                if (info is null)
                    return;

                // A missing response and an up-to-date version both end silently without a toast.
                if (!updateSvc.IsNewerVersionAvailable(info))
                    return;

                // Emette il toast "Aggiornamento disponibile".
                Services.GetRequiredService<ClientInterfaceViewModel>().ShowUpdateAvailable(info);
            }
            catch (Exception ex)
            {
                // Every failure is only logged, since the update check must never interrupt
                // startup.
                LogService.Log($"[UpdateCheck] Errore nel check aggiornamenti (ignorato): {ex.Message}");
            }
        }
    }
}
