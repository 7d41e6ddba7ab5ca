/*
 * Keeps a per-department cache of users keyed by id plus the observable Users list that views bind
 * to, with one DirectoryUserViewModel per person. EnsureLoadedAsync fills both from the API once,
 * LearnAsync adds users handed in by callers, and Resolve returns a cached entry or stores a
 * placeholder. After either load path it subscribes to live presence events and starts a
 * background avatar download that passes each bitmap to its view model on the UI thread. Changing
 * the active department calls Reset, and Shared keeps one process-wide instance per AppServices,
 * exposed through Current.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Material.Icons;
using VelteLin.Core;
using VelteLin.Core.Models;
using System.Collections.ObjectModel;

namespace VelteLin.UI.Services;

/// <summary>
/// Uygulama geneli kullanıcı dizini: aktif departmandaki kullanıcıları id ile ezberleyip
/// avatar dosyalarını bir kez indirerek ortak bitmap olarak verir. Mesaj balonları,
/// üye rayı ve mention adayları gerçek fotoğrafı buradan alır.
/// Paylaşılan örnek <see cref="Shared"/> ile kurulur, <see cref="Current"/> onu verir.
/// </summary>
public sealed class UserDirectory
{
    /// <summary>Avatar yoksa id'den üretilen sabit renk.</summary>
    private static readonly IBrush[] AvatarBrushes =
    {
        new SolidColorBrush(Color.Parse("#22C55E")), new SolidColorBrush(Color.Parse("#6366F1")),
        new SolidColorBrush(Color.Parse("#F59E0B")), new SolidColorBrush(Color.Parse("#EC4899")),
        new SolidColorBrush(Color.Parse("#14B8A6")), new SolidColorBrush(Color.Parse("#8B5CF6")),
        new SolidColorBrush(Color.Parse("#3B82F6"))
    };

    private readonly AppServices _services;
    /// <summary>
    /// Ordinal lookup by id; it can hold entries that are not in Users, such as those added by
    /// LearnAsync or Resolve.
    /// </summary>
    private readonly Dictionary<string, DirectoryUserViewModel> _byId = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    private bool _loaded;
    private bool _presenceHooked;
    private static UserDirectory? _shared;

    public ObservableCollection<DirectoryUserViewModel> Users { get; } = new();

    public UserDirectory(AppServices services)
    {
        _services = services;
        // Ezberlenmiş kullanıcılar bir önceki departmana aitti — bayat kalmasın diye sıfırlanır.
        _services.DepartmentContext.ActiveDepartmentChanged += delegate { Reset(); };
    }

    /// <summary>Ezberi boşalt; sonraki <see cref="EnsureLoadedAsync"/> doğru departmanla çeker.</summary>
    public void Reset()
    {
        // Users is left untouched; the next EnsureLoadedAsync reuses matching entries from it and
        // removes the rest.
        _byId.Clear();
        _loaded = false;
    }

    /// <summary>Paylaşılan örnek — servisler değişirse yeniden kurulur.</summary>
    public static UserDirectory Shared(AppServices services)
    {
        // A different AppServices instance replaces the shared directory with a new, empty one.
        if (_shared == null || !ReferenceEquals(_shared._services, services))
            _shared = new UserDirectory(services);
        return _shared;
    }

    /// <summary>Son kurulan paylaşılan örnek.</summary>
    public static UserDirectory? Current => _shared;

    public bool IsLoaded => _loaded;

    /// <summary>Oturum açanın kimliği.</summary>
    public string? CurrentUserId => _services.AuthService.CurrentUser?.Id;

    public Action<string>? OpenDirectMessage { get; set; }

    public Func<DirectoryUserViewModel, Task>? OpenSupervisionProfile { get; set; }

    public Func<DirectoryUserViewModel, string, Task>? OpenScopedSupervisionProfile { get; set; }

    /// <summary>Yönetici ya da yönetmen rolündeki oturum sahibi denetim profillerini görebilir.</summary>
    public bool CanViewSupervision =>
        (_services.AuthService.CurrentUser?.Roles.Contains("Admin") ?? false)
        || (_byId.TryGetValue(CurrentUserId ?? "", out DirectoryUserViewModel? me)
            && (me.RoleName == "Yönetmen" || me.RoleName == "Director"));

    /// <summary>Yüklenmiş tüm kullanıcılara yeni rollerini uygula.</summary>
    public async Task RefreshRolesAsync()
    {
        // Only users already in the lookup get their role updated; ids in the response that are
        // not yet known are ignored.
        List<UserSummary> users = await _services.ApiClient.ListUsersAsync(_services.DepartmentContext.ActiveDepartmentId);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (UserSummary du in users)
                if (_byId.TryGetValue(du.Id, out DirectoryUserViewModel? existing))
                {
                    existing.Role = RolePalette.Resolve(du);
                }
        });
    }

    /// <summary>Dizinde henüz olmayan kullanıcıları ezberle.</summary>
    public async Task LearnAsync(IEnumerable<UserSummary> users, CancellationToken cancellationToken = default)
    {
        // Filtered before the presence fetch, so a list of already-known users costs no network
        // call.
        List<UserSummary> fresh = users.Where(u => !string.IsNullOrWhiteSpace(u.Id) && !_byId.ContainsKey(u.Id)).ToList();
        if (fresh.Count == 0) return;

        Dictionary<string, string> presence = await TryFetchPresenceAsync(cancellationToken);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (UserSummary u in fresh)
            {
                // Checked again on the UI thread because another load may have added the id while
                // presence was being fetched.
                if (_byId.ContainsKey(u.Id)) continue;
                DirectoryUserViewModel vm = new(u.Id, string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName,
                    u.AvatarPath, PickBrush(u.Id), RolePalette.Resolve(u), this);
                vm.SetPresence(presence.GetValueOrDefault(u.Id) ?? u.ManualStatus);
                // Learned users go into the lookup only, not into Users, so Search does not return
                // them.
                _byId[u.Id] = vm;
            }
        });
        HookPresence();
        _ = LoadAvatarsAsync();
    }

    /// <summary>Aktif departmanın kullanıcılarını ve durumlarını bir kez yükler.</summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        // Fast exit without the gate; the test is repeated after WaitAsync because another caller
        // may have finished loading while this one waited.
        if (_loaded) return;
        await _loadGate.WaitAsync(cancellationToken);
        try
        {
            if (_loaded) return;
            List<UserSummary> users = await _services.ApiClient.ListUsersAsync(
                _services.DepartmentContext.ActiveDepartmentId, cancellationToken);
            Dictionary<string, string> presence = await TryFetchPresenceAsync(cancellationToken);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The sort sets the order in which new entries are appended to Users; kept entries
                // stay where they already were.
                foreach (UserSummary u in users.OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(u.Id)) continue;
                    // A person still listed from before a Reset keeps that entry instead of a second one.
                    if (Users.FirstOrDefault(x => x.UserId == u.Id) is { } kept)
                    {
                        kept.SetPresence(presence.GetValueOrDefault(u.Id) ?? u.ManualStatus);
                        _byId[u.Id] = kept;
                        continue;
                    }
                    DirectoryUserViewModel vm = new(u.Id,
                        string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName,
                        u.AvatarPath, PickBrush(u.Id), RolePalette.Resolve(u), this);
                    vm.SetPresence(presence.GetValueOrDefault(u.Id) ?? u.ManualStatus);
                    _byId[u.Id] = vm;
                    Users.Add(vm);
                }
                // People the reload no longer lists, such as the previous department's, leave Users.
                foreach (DirectoryUserViewModel gone in Users.Where(x => !users.Any(u => u.Id == x.UserId)).ToList())
                    Users.Remove(gone);
            });

            // Set only after the UI-thread update completes; if anything above throws, the catch
            // leaves it false and the next call tries again.
            _loaded = true;
            HookPresence();
            _ = LoadAvatarsAsync();
        }
        catch
        {
            // Best-effort: tüm view'lar tam ada düşerek çalışmaya devam eder.
        }
        finally
        {
            // Runs on every path, including the early return for an already-loaded directory, so
            // waiting callers are never left blocked.
            _loadGate.Release();
        }
    }

    /// <summary>Kullanıcıyı dizinden çöz; yoksa sentezleyip ezberle.</summary>
    public DirectoryUserViewModel Resolve(string? userId, string? fallbackName)
    {
        // Unknown or blank ids get a placeholder without avatar path or role; a non-blank id
        // stores it, so later calls return the same object and LearnAsync skips that id until a
        // load replaces it.
        if (!string.IsNullOrWhiteSpace(userId) && _byId.TryGetValue(userId, out DirectoryUserViewModel? vm))
            return vm;
        // The colour seed is the id, else the fallback name, else "?", so a placeholder keeps a
        // stable colour.
        string name = userId ?? fallbackName ?? "?";
        DirectoryUserViewModel synthetic = new(userId ?? string.Empty, string.IsNullOrWhiteSpace(fallbackName)
            ? "Bilinmeyen kullanıcı" : fallbackName, null, PickBrush(name), null, this);
        if (!string.IsNullOrWhiteSpace(userId)) _byId[userId] = synthetic;
        return synthetic;
    }

    /// <summary>Ada göre arama; oturum sahibi sonuçlara girmez.</summary>
    public IEnumerable<DirectoryUserViewModel> Search(string? query, int limit = 8)
    {
        string? trimmed = query?.Trim();
        IEnumerable<DirectoryUserViewModel> matches = string.IsNullOrEmpty(trimmed)
            ? Users.AsEnumerable()
            : Users.Where(u => u.DisplayName.Contains(trimmed, StringComparison.CurrentCultureIgnoreCase));
        // The signed-in user is dropped before Take, so up to limit other users are returned; a
        // blank query matches everyone in Users order.
        return matches.Where(u => u.UserId != CurrentUserId).Take(limit);
    }

    private async Task<Dictionary<string, string>> TryFetchPresenceAsync(CancellationToken cancellationToken)
    {
        // Any failure yields an empty map, and callers then fall back to each user's ManualStatus.
        try { return await _services.ApiClient.FetchPresenceAsync(cancellationToken); }
        catch { return new Dictionary<string, string>(); }
    }

    private void HookPresence()
    {
        // Subscribes at most once per instance; events are marshalled to the UI thread and ignored
        // for ids not in the lookup.
        if (_presenceHooked) return;
        _presenceHooked = true;
        _services.UserEvents.PresenceUpdated += (userId, status, _) =>
            Dispatcher.UIThread.Post(() => { if (_byId.TryGetValue(userId, out DirectoryUserViewModel? vm)) vm.SetPresence(status); });
    }

    private async Task LoadAvatarsAsync()
    {
        // Snapshot of users still without a bitmap, so those that already have one are not
        // downloaded again; downloads then run one at a time.
        List<DirectoryUserViewModel> missing = _byId.Values
            .Where(u => !u.HasAvatar && !string.IsNullOrWhiteSpace(u.AvatarPath))
            .ToList();

        foreach (DirectoryUserViewModel user in missing)
        {
            try
            {
                byte[] bytes = await _services.ApiClient.DownloadFileAsync(user.AvatarPath!);
                if (bytes.Length == 0) continue;
                using MemoryStream stream = new(bytes);
                Bitmap bitmap = new(stream);
                await Dispatcher.UIThread.InvokeAsync(() => user.SetAvatarImage(bitmap));
            }
            catch
            {
                // Indirilemezse ad-rengi fallback'i görünür kalır.
            }
        }
    }

    internal static IBrush PickBrush(string key)
    {
        int h = 0;
        // Rolling hash over the characters, reduced modulo the seven brushes: for "ab", h is 97,
        // then 97*31+98 = 3105, and 3105 % 7 = 4 picks the fifth brush.
        foreach (char c in key) h = (h * 31) + c;
        return AvatarBrushes[Math.Abs(h) % AvatarBrushes.Length];
    }
}
