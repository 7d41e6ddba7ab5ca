/*
 * Row and group wrappers that turn core meeting models into what the meetings page lists show.
 * Most display strings are computed from the wrapped model each time they are read, so they
 * reflect whatever that model holds at that moment. The selectable rows carry an observable
 * IsSelected flag that lives only on the row. AgendaEditRow instead copies the item's title and
 * status into its own observable fields, so editing those fields never changes the original agenda
 * item.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>Toplantı listesindeki gruplardan biri.</summary>
public sealed class MeetingGroup
{
    public MeetingGroup(string key, string label) { Key = key; Label = label; Rooms = []; }
    public string Key { get; }
    public string Label { get; }
    public ObservableCollection<MeetingRow> Rooms { get; }
}

/// <summary>Toplantı listesindeki tek satır — veri + birkaç gösterim birleşimi.</summary>
public partial class MeetingRow : ObservableObject
{
    public MeetingRow(Meeting data) { Data = data; }
    public Meeting Data { get; }
    public string Title => Data.Title;
    /// <summary>
    /// Formats the local time returned by MeetingsViewModel.Local with Turkish month names. A
    /// pending invitation takes priority over unread messages: with Invitation "pending" and 3
    /// unread, only " · Davet" is appended. The unread count shows only when it is above zero.
    /// </summary>
    public string Subtitle => MeetingsViewModel.Local(Data.StartsAt, Data.Timezone).ToString("d MMM, HH:mm", CultureInfo.GetCultureInfo("tr-TR")) + (Data.Invitation == "pending" ? " · Davet" : Data.UnreadCount > 0 ? $" · {Data.UnreadCount} yeni" : "");
    public bool IsActive => Data.Status == "active";
    /// <summary>
    /// Static so it can label a status without a row. Any status not in the list, including null,
    /// gives an empty string.
    /// </summary>
    public static string StatusText(string status) => status switch { "active" => "Devam ediyor", "planned" => "Planlandı", "ended" => "Tamamlandı", "cancelled" => "İptal edildi", _ => "" };
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Katılımcı şeridindeki tek kişi — katılım verisi + dizin kaydı.</summary>
public sealed class MeetingPerson
{
    public MeetingPerson(MeetingParticipant data, Services.DirectoryUserViewModel person) { Data = data; Person = person; }
    public MeetingParticipant Data { get; }
    public Services.DirectoryUserViewModel Person { get; }
    public string Name => Data.DisplayName;
    /// <summary>
    /// Invitation is checked before role, and any non-accepted value other than "pending" (null
    /// included) reads as declined. Role is checked before InRoom, so a host who is in the room
    /// still shows the host caption.
    /// </summary>
    public string Caption => Data.Invitation != "accepted" ? (Data.Invitation == "pending" ? "Davet bekliyor" : "Davet reddedildi")
        : Data.Role == "host" ? "Toplantı sahibi" : Data.Role == "cohost" ? "Yardımcı sahip" : Data.InRoom ? "Odada" : "Oda dışında";
}

/// <summary>Gündem sekmesindeki tek gündem maddesi satırı — bkz. <see cref="MeetingRow"/> ile aynı desen.</summary>
public sealed partial class AgendaRow : ObservableObject
{
    public AgendaRow(MeetingAgendaItem data) { Data = data; }
    /// <summary>The row the meetings page shows this item in (see MeetingsView).</summary>
    public Avalonia.Controls.Control? Control { get; set; }
    [ObservableProperty] private bool _isSelected;
    public MeetingAgendaItem Data { get; }
    public string Title => Data.Title;
    /// <summary>
    /// Position is zero-based, so the item at Position 0 is shown as "1".
    /// </summary>
    public string Number => (Data.Position + 1).ToString();
    public bool IsActive => Data.Status == "active";
    /// <summary>
    /// Any status other than "active" or "done" leaves both IsActive and IsDone false.
    /// </summary>
    public bool IsDone => Data.Status == "done";
}

/// <summary>Gündem sekmesindeki tek karar satırı — yapan kişi + o maddenin bölgesinden saat.</summary>
public sealed partial class DecisionRow
{
    private readonly string actor;
    private readonly string zone;
    public DecisionRow(MeetingDecision data, string actor, string zone) { Data = data; this.actor = actor; this.zone = zone; }
    public MeetingDecision Data { get; }
    public string Content => Data.Content;
    public bool IsRevoked => Data.RevokedAt is not null;
    /// <summary>
    /// The time is rendered in the zone passed at construction, not one taken from the decision. A
    /// revoked decision shows only the revoked suffix, even if it is linked to a task.
    /// </summary>
    public string Caption => $"{MeetingsViewModel.Local(Data.CreatedAt, zone):HH:mm} · {actor}"
        + (IsRevoked ? " · Geri çekildi" : Data.TaskId != null ? " · Göreve bağlandı" : "");
}

/// <summary>Davetçi seçim listesindeki tek kullanıcı — kendi "Seç"/"Seçildi" durumu var.</summary>
public partial class UserChoice : ObservableObject
{
    public UserChoice(UserSummary user) { User = user; }
    public UserSummary User { get; }
    /// <summary>
    /// A null display name becomes an empty string, so bindings never receive null.
    /// </summary>
    public string Name => User.DisplayName ?? "";
    [ObservableProperty] private bool _isSelected;
}

/// <summary>Gündem editörü satırı — Id korunur, Title/IsActive/IsDone'a iki yönlü bağlanır.</summary>
public partial class AgendaEditRow : ObservableObject
{
    /// <summary>
    /// IsActive and IsDone start mutually exclusive because both come from one status, but their
    /// setters do not keep them exclusive afterwards.
    /// </summary>
    public AgendaEditRow(MeetingAgendaItem data)
    {
        Id = data.Id;
        _title = data.Title;
        _isActive = data.Status == "active";
        _isDone = data.Status == "done";
    }
    public string Id { get; }
    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isDone;
}
