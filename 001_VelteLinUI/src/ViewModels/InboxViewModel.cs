/*
 * Holds the notification dock view model passed in and exposes it read-only.
 */
namespace VelteLin.UI.ViewModels;

public sealed class InboxViewModel : ViewModelBase
{
    public InboxViewModel(NotificationDockViewModel notifications)
    {
        Notifications = notifications;
    }

    public NotificationDockViewModel Notifications { get; }
}
