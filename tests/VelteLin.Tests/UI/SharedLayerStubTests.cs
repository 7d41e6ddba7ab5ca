/*
 * Drives the shared comment thread, the shared user directory and the upload naming prompt against
 * the stub server, using real clients signed in through the fixture. Most tests run inside
 * HeadlessUi.RunAsync because these view models work on the UI dispatcher; the naming test runs
 * outside it. Tests tag names with a fresh Guid slice so that users and rows left by other tests
 * on the same server don't disturb their asserts. SceneComments adapts the scene comment endpoints
 * to the ICommentSource the thread attaches to.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.Tests.Stub;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels.Comments;
using VelteLin.UI.ViewModels.Overlays;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.UI;

/// <summary>The shared comment thread and user directory against the stand-in.</summary>
[Collection("stub")]
public sealed class SharedLayerStubTests(StubFixture stub)
{
    /// <summary>A scene's comments as the scene board hands them to the thread.</summary>
    private sealed class SceneComments(AppServices services, string projectId, string sceneId) : ICommentSource
    {
        /// <summary>
        /// Load returns no comments, so the thread starts empty and each later change goes through
        /// the API calls below.
        /// </summary>
        public IReadOnlyList<SceneBoardComment> Load() => [];

        public Task<SceneBoardComment> AddAsync(string content, IReadOnlyList<string> mentionedUserIds) =>
            services.ApiClient.AddSceneCommentAsync(projectId, sceneId,
                new CreateSceneCommentRequest { Content = content, MentionedUserIds = [.. mentionedUserIds] });

        public Task DeleteAsync(string commentId) => services.ApiClient.DeleteSceneCommentAsync(projectId, sceneId, commentId);

        public Task<SceneBoardComment> ToggleReactionAsync(string commentId, string emoji) =>
            services.ApiClient.ToggleSceneCommentReactionAsync(projectId, sceneId, commentId, emoji);
    }

    [Fact]
    public Task The_directory_lists_everyone_by_name_and_search_leaves_out_oneself() => HeadlessUi.RunAsync(async () =>
    {
        // A six-character tag from a new Guid keeps this test's names apart from every user other
        // tests registered on the same server.
        var tag = Guid.NewGuid().ToString("N")[..6];
        await stub.Server.NewUserAsync($"Zed {tag}");
        var amy = await stub.Server.NewUserAsync($"Amy {tag}");
        var directory = UserDirectory.Shared(amy);

        await directory.EnsureLoadedAsync();

        var names = directory.Users.Select(u => u.DisplayName).ToList();
        Assert.True(names.IndexOf($"Amy {tag}") < names.IndexOf($"Zed {tag}"));
        Assert.Contains(names, n => n == "Admin");
        Assert.Same(directory.Resolve(amy.AuthService.CurrentUser!.Id, null), directory.Users.Single(u => u.DisplayName == $"Amy {tag}"));
        // Searching the tag matches both new users by name. Only Zed comes back because the
        // directory belongs to Amy's client and search leaves out the signed-in user.
        Assert.Equal([$"Zed {tag}"], directory.Search(tag).Select(u => u.DisplayName));
        Assert.Equal("Bilinmeyen kullanıcı", directory.Resolve("no-such-user", null).DisplayName);
    });

    [Fact]
    public Task After_a_reset_the_directory_reloads_each_person_once_in_the_same_entry() => HeadlessUi.RunAsync(async () =>
    {
        var amy = await stub.Server.NewUserAsync($"Amy {Guid.NewGuid():N}");
        var directory = UserDirectory.Shared(amy);
        await directory.EnsureLoadedAsync();
        var shown = directory.Users.ToList();

        // Reset drops what was loaded, so the next EnsureLoadedAsync loads again. The asserts
        // check that the same entries return in the same order, not duplicates or new objects.
        directory.Reset();
        await directory.EnsureLoadedAsync();

        Assert.Equal(shown, directory.Users);
        Assert.Same(shown[0], directory.Resolve(shown[0].UserId, null));
    });

    [Fact]
    public Task After_a_department_change_the_directory_lists_only_that_departments_people() => HeadlessUi.RunAsync(async () =>
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var admin = await stub.Server.AdminAsync();
        var me = admin.AuthService.CurrentUser!.Id;
        var ece = (await stub.Server.NewUserAsync($"Ece {tag}")).AuthService.CurrentUser!.Id;
        // Edit holds the admin and Ece, and sound holds only the admin. The department context is
        // refreshed so it knows the new memberships before one is selected.
        var edit = await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Kurgu {tag}", Code = tag + "K" });
        var sound = await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Ses {tag}", Code = tag + "S" });
        await admin.ApiClient.AdminSetDepartmentMembersAsync(edit!.Id, new SetDepartmentMembersRequest { UserIds = [me, ece] });
        await admin.ApiClient.AdminSetDepartmentMembersAsync(sound!.Id, new SetDepartmentMembersRequest { UserIds = [me] });
        await admin.DepartmentContext.RefreshAsync();
        await admin.DepartmentContext.SelectAsync(edit.Id);
        var directory = UserDirectory.Shared(admin);
        await directory.EnsureLoadedAsync();
        Assert.Contains(directory.Users, u => u.UserId == ece);

        // Selecting another department is enough for the next EnsureLoadedAsync to load again
        // without Reset, after which only the admin remains.
        await admin.DepartmentContext.SelectAsync(sound.Id);
        await directory.EnsureLoadedAsync();

        Assert.Equal([me], directory.Users.Select(u => u.UserId));
    });

    [Fact]
    public Task A_comment_posts_through_its_source_with_the_mentioned_user_who_is_notified() => HeadlessUi.RunAsync(async () =>
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var artist = await stub.Server.NewUserAsync($"Ayşe {tag}");
        var admin = await stub.Server.AdminAsync();
        var project = await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {tag}" });
        var group = await admin.ApiClient.CreateSceneGroupAsync(project!.Id);
        var layout = Path.Combine(Directory.CreateTempSubdirectory("veltelin-scene-").FullName, "layout.png");
        File.WriteAllBytes(layout, [0x89, 0x50, 0x4E, 0x47]);
        var sceneId = (await admin.ApiClient.UploadSceneLayoutsAsync(project.Id, group.Id, [layout])).SceneOrder.Single();

        var directory = UserDirectory.Shared(admin);
        var thread = new CommentThreadViewModel(directory);
        thread.Attach(new SceneComments(admin, project.Id, sceneId));
        await directory.EnsureLoadedAsync();
        // The token "Ayş" opens the mention popup. Picking Ayşe replaces the token with her full
        // name plus a trailing space, which is why "sahne 3" is appended without a leading space.
        thread.Draft = "Bakar mısın @Ayş";
        Assert.True(thread.ShowMentionPopup);
        thread.InsertMentionCommand.Execute(thread.MentionCandidates.Single(u => u.DisplayName == $"Ayşe {tag}"));
        thread.Draft += "sahne 3";
        await thread.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(("", "YORUMLAR (1)"), (thread.ErrorMessage, thread.CountLabel));
        var posted = Assert.Single(thread.Comments);
        Assert.Equal([$"@Ayşe {tag}"], posted.Segments.Where(s => s.IsMention).Select(s => s.Text));
        Assert.Equal(string.Empty, thread.Draft);
        // The server side is checked too: the stored text carries the full name, the only
        // mentioned id is the artist's, and the artist's own client sees a mention notification.
        var stored = Assert.Single((await admin.ApiClient.GetProjectWorkspaceAsync(project.Id)).CommentsBySceneId[sceneId]);
        Assert.Equal(($"Bakar mısın @Ayşe {tag} sahne 3", artist.AuthService.CurrentUser!.Id), (stored.Content, stored.MentionedUserIds.Single()));
        Assert.Contains(await artist.ApiClient.ListNotificationsAsync(), n => n.Kind == "mention");
    });

    [Fact]
    public async Task An_upload_against_a_naming_rule_waits_for_a_name_that_passes_and_others_go_straight_up()
    {
        var tag = Guid.NewGuid().ToString("N")[..6];
        var admin = await stub.Server.AdminAsync();
        var department = await admin.ApiClient.AdminCreateDepartmentAsync(new CreateDepartmentRequest { Name = $"Layout {tag}", Code = tag });
        var folder = await admin.ApiClient.CreateFolderAsync(new CreateFolderRequest { Name = "Layouts", DepartmentId = department!.Id });
        await admin.ApiClient.CreateNamingRuleAsync(new CreateNamingRuleRequest { DepartmentId = department.Id, Pattern = "KU{episode}_*.png", Extensions = "png" });
        static PickedFile Picked(string name) => new() { Name = name, OpenReadAsync = _ => Task.FromResult<Stream>(new MemoryStream([1, 2, 3])) };

        // notes.txt does not match the rule's png extension, so it uploads straight away under its
        // own name without the prompt.
        var notes = await admin.UploadWithNamingAsync(Picked("notes.txt"), folder.Id);
        Assert.Equal("notes.txt", notes.Name);

        var naming = UploadNamingViewModel.Shared(admin);
        // Not awaited: a png in the rule's department makes the upload wait for the shared naming
        // prompt, which shows the picked name, refuses it at first and lists the rule's pattern.
        var upload = admin.UploadWithNamingAsync(Picked("layout.png"), folder.Id);
        await Until(() => naming.IsVisible);
        Assert.Equal(("layout.png", false, "KU{episode}_*.png"), (naming.FileName, naming.CanUpload, naming.Patterns));

        // A name that fits the pattern but has the wrong extension gets a message naming .png once
        // checking ends. Only the .png name enables upload.
        naming.FileName = "KU01_layout.jpg";
        await Until(() => !naming.IsChecking);
        Assert.Contains(".png", naming.Message);
        naming.FileName = "KU01_layout.png";
        await Until(() => naming.CanUpload);
        // Confirming lets the pending upload finish under the new name in the same folder and
        // hides the prompt.
        await naming.ConfirmCommand.ExecuteAsync(null);

        var uploaded = await upload;
        Assert.Equal(("KU01_layout.png", folder.Id, false), (uploaded.Name, uploaded.FolderId, naming.IsVisible));
        Assert.Contains(await admin.ApiClient.ListFilesAsync(folder.Id), f => f.Name == "KU01_layout.png");
    }
}
