/*
 * Tests the client's local state: settings and tokens on disk, unread counters in memory, crash
 * session markers, the cap on crash reports, and the pending activity queue. Persistence tests
 * write with one instance and read with a new one, so a value only counts once it has reached
 * disk. Each test gets its own temporary folder; the one exception is the activity queue, which is
 * built without a folder and is therefore wiped before and after use.
 */
using VelteLin.Core.Models;
using VelteLin.Core.Services;

namespace VelteLin.Tests.Core;

public sealed class LocalStateTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("veltelin-").FullName;

    [Fact]
    public async Task Settings_round_trip_and_a_runtime_backend_url_is_used_but_not_saved()
    {
        var folder = NewFolder();
        // AutoSelectRoute starts true here, so the reload further down shows that the saved value
        // is the one from before the runtime URL was applied.
        var settings = new FileAppSettings(folder) { SavedLoginEmail = "a@b.c", CollapsedNavIds = ["chat"], AutoSelectRoute = true };
        // A whitespace-only value and a non-http scheme are both rejected. The accepted URL is
        // trimmed of spaces and of its trailing slash, then set as both the backend and the files
        // base, and route auto-selection is switched off.
        Assert.False(settings.ApplyRuntimeBackendUrl("  "));
        Assert.False(settings.ApplyRuntimeBackendUrl("ftp://127.0.0.1"));
        Assert.True(settings.ApplyRuntimeBackendUrl(" http://127.0.0.1:5080/ "));
        await settings.SaveAsync();

        Assert.Equal(("http://127.0.0.1:5080", "http://127.0.0.1:5080", false), (settings.BackendBaseUrl, settings.FilesBaseUrl, settings.AutoSelectRoute));
        var loaded = new FileAppSettings(folder);
        await loaded.LoadAsync();
        Assert.Equal(("a@b.c", "chat"), (loaded.SavedLoginEmail, loaded.CollapsedNavIds.Single()));
        // After the reload, the email and the collapsed navigation ids come back, but the URLs
        // return to ConnectionDefaults and auto-selection to true, because the runtime URL was
        // never written.
        Assert.Equal((ConnectionDefaults.BackendBaseUrl, ConnectionDefaults.FilesBaseUrl, true), (loaded.BackendBaseUrl, loaded.FilesBaseUrl, loaded.AutoSelectRoute));
    }

    [Fact]
    public async Task Tokens_persist_for_the_next_start_and_clearing_removes_them()
    {
        var folder = NewFolder();
        await new SecureTokenStore(folder).SaveAsync("access", "refresh");

        var restored = new SecureTokenStore(folder);
        await restored.LoadAsync();
        Assert.Equal(("access", "refresh"), (restored.AccessToken, restored.RefreshToken));
        // On Unix the token file must be readable and writable by its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(folder, "tokens.json")));

        await restored.ClearAsync();
        var cleared = new SecureTokenStore(folder);
        await cleared.LoadAsync();
        Assert.Null(cleared.AccessToken);
    }

    [Fact]
    public void Unread_counts_add_up_clear_and_are_replaced_by_the_server_counts()
    {
        var store = new UnreadStore();
        var changes = 0;
        store.Changed += () => changes++;

        store.IncrementChannel("c1");
        store.IncrementChannel("c1");
        store.IncrementDm("u1");
        // The total is the sum over channels and DMs: 2 + 1 = 3.
        Assert.Equal((2, 1, 3), (store.GetChannel("c1"), store.GetDm("u1"), store.TotalUnread));

        store.ClearChannel("c1");
        // ReplaceDms replaces every DM count, so u1 drops to 0 and u3 counts as 0, leaving a total
        // of 4.
        store.ReplaceDms(new Dictionary<string, int> { ["u2"] = 4, ["u3"] = 0 });
        Assert.Equal((0, 0, 4, 4), (store.GetChannel("c1"), store.GetDm("u1"), store.GetDm("u2"), store.TotalUnread));
        // Five changes: three increments, one clear and one replace, each raising Changed once.
        Assert.Equal(5, changes);
    }

    [Fact]
    public void A_session_left_open_is_reported_as_a_dirty_shutdown_on_the_next_start()
    {
        var crashes = new CrashLogService(NewFolder());

        // The first start finds no open session marker. The second start finds the marker the
        // first left behind and reports it as a dirty shutdown. After a clean end, the next start
        // reports nothing again.
        Assert.Null(crashes.BeginSession());
        var dirty = crashes.BeginSession();
        crashes.EndSessionClean();

        Assert.Equal(CrashLogService.DirtyShutdownSource, dirty!.Source);
        Assert.Null(crashes.BeginSession());
        Assert.Equal(dirty.CrashId, crashes.ListPending().Single().CrashId);
        Assert.True(crashes.Delete(dirty.CrashId));
        Assert.Empty(crashes.ListPending());
    }

    [Fact]
    public void Crash_reports_keep_only_the_newest_twenty()
    {
        var crashes = new CrashLogService(NewFolder());

        // Twenty-five reports are written, and only MaxPendingReports of them remain pending.
        for (var i = 0; i < CrashLogService.MaxPendingReports + 5; i++)
            crashes.Report("test", new InvalidOperationException($"crash {i}"), isTerminating: false);

        Assert.Equal(CrashLogService.MaxPendingReports, crashes.ListPending().Count);
    }

    [Fact]
    public void Pending_activity_blocks_come_out_in_batches_in_order_and_survive_a_restart()
    {
        var queue = new ActivityPendingQueue();
        // The queue has no folder argument, so earlier runs may have left items behind; wiping
        // first makes the counts exact.
        queue.WipeAll();
        var first = queue.NextSequence();
        for (var i = 0; i < 25; i++)
            queue.Enqueue(new ActivityBlockPayload { ClientBlockId = $"b{i}" });

        // One call returns at most 20 blocks, in the order they were enqueued, so b20 to b24 wait
        // for the next batch.
        var batch = queue.ListPending();
        Assert.Equal(Enumerable.Range(0, 20).Select(i => $"b{i}"), batch.Select(b => b.ClientBlockId));
        queue.RemoveByClientBlockIds(batch.Select(b => b.ClientBlockId));

        var restarted = new ActivityPendingQueue();
        Assert.Equal(["b20", "b21", "b22", "b23", "b24"], restarted.ListPending().Select(b => b.ClientBlockId));
        restarted.WipeAll();
        Assert.Empty(restarted.ListPending());
        // Neither the 25 enqueues nor the wipe nor a new instance resets the sequence, so the next
        // value is one past the first.
        Assert.Equal(first + 1, restarted.NextSequence());
    }
}
