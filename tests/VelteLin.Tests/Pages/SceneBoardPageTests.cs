/*
 * Drives SceneBoardViewModel against the shared test server. It checks that groups, uploaded
 * layouts and notes persist across a close and reopen, and that a layout lock and a live cursor
 * reach a second viewer. It also checks that undo and redo replay a note's life through the
 * server. Each test creates its own project and opens boards only through OpenAsync, and it
 * disposes every board it opens. Persistence is checked on a fresh view model or through the
 * project workspace read back by the API, rather than on the instance that made the change.
 */
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The scene board (Canva) as ProjectsModule opens it, against the stand-in.</summary>
[Collection("stub")]
public sealed class SceneBoardPageTests(StubFixture stub)
{
    /// <summary>
    /// Builds a board for the project with a no-op back callback, then waits until IsConnected
    /// turns true, so a test only acts on a board that reports a connection.
    /// </summary>
    private static async Task<SceneBoardViewModel> OpenAsync(AppServices services, Project project)
    {
        var board = new SceneBoardViewModel(services, project.Id, project.Name, onBack: () => { });
        await PageTestKit.Until(() => board.IsConnected);
        return board;
    }

    /// <summary>
    /// Writes a four-byte file named KU01_sahne.png into a new temporary directory and returns its
    /// path. Later assertions expect that exact file name as the scene name and inside the remote
    /// cursor label, so it must stay in step with them.
    /// </summary>
    private static string LayoutFile()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("veltelin-layout-").FullName, "KU01_sahne.png");
        File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47]);
        return path;
    }

    /// <summary>
    /// Creates a group, uploads one layout, and places a note at (40, 500) sized 220 by 160 with
    /// saved text, then closes the board. A second board on the same project must show exactly that
    /// group selected, one scene named after the file, and one note with the same text and
    /// position.
    /// </summary>
    [Fact]
    public Task A_tab_a_layout_and_a_note_added_on_the_board_are_there_when_it_is_opened_again() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        // The name is "Pilot " plus a GUID in N format, cut to 14 characters: six characters of
        // prefix and eight hex digits. This keeps projects on the shared server apart between
        // tests and runs.
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Guid.NewGuid():N}"[..14] }))!;
        var board = await OpenAsync(admin, project);

        board.NewGroupName = "Orman";
        await board.CreateGroupCommand.ExecuteAsync(null);
        await board.UploadLayoutPathsAsync([LayoutFile()]);
        board.SelectToolCommand.Execute("note");
        await board.CreateNoteAsync(40, 500, 220, 160);
        board.EditNoteContent = "Işık daha sıcak olsun";
        await board.SaveNoteCommand.ExecuteAsync(null);
        // An empty ErrorMessage here means the group creation, the upload and the note save all
        // went through.
        Assert.Equal("", board.ErrorMessage);
        await board.DisposeAsync();

        var reopened = await OpenAsync(admin, project);
        Assert.Equal("Orman", Assert.Single(reopened.Groups).Name);
        // The reopened board selects its only group by itself, with no command issued.
        Assert.Same(reopened.Groups[0], reopened.SelectedGroup);
        Assert.Equal("KU01_sahne.png", Assert.Single(reopened.Scenes).Name);
        var note = Assert.Single(reopened.CanvasItems.OfType<SceneNoteViewModel>());
        Assert.Equal(("Işık daha sıcak olsun", 40d, 500d), (note.Content, note.CanvasX, note.CanvasY));
        await reopened.DisposeAsync();
    });

    /// <summary>
    /// The admin locks the single layout. The artist's board must then show the admin as holder,
    /// refuse resizing, refuse taking the lock with the server's message, and receive the admin's
    /// cursor. Once the admin unlocks, resizing must work again.
    /// </summary>
    [Fact]
    public Task A_locked_layout_shows_its_holder_to_another_viewer_who_cannot_take_it_until_it_is_unlocked() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var artist = await stub.Server.NewUserAsync("Ece");
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Guid.NewGuid():N}"[..14] }))!;
        // The group and layout are created through the API before either board opens, so both
        // boards load the same single scene.
        var group = await admin.ApiClient.CreateSceneGroupAsync(project.Id, "Orman");
        await admin.ApiClient.UploadSceneLayoutsAsync(project.Id, group.Id, [LayoutFile()]);
        var board = await OpenAsync(admin, project);
        var other = await OpenAsync(artist, project);

        board.SelectItemCommand.Execute(board.Scenes.Single());
        await board.ToggleLockCommand.ExecuteAsync(null);
        Assert.Equal(("Kilidi aç", true), (board.LockLabel, board.Scenes[0].IsLocked));
        var seen = other.Scenes.Single();
        // The lock reaches the second board asynchronously, so the test waits on the scene
        // instance that board already holds instead of re-reading its list.
        await PageTestKit.Until(() => seen.IsLocked);
        Assert.Equal("Kilitli · Admin", seen.LockBadge);
        Assert.False(other.CanResizeItem(seen));
        other.SelectItemCommand.Execute(seen);
        Assert.Equal("Admin kilitledi", other.LockLabel);
        // Toggling from the board that does not hold the lock leaves the lock in place and puts
        // the server's refusal into ErrorMessage.
        await other.ToggleLockCommand.ExecuteAsync(null);
        Assert.Equal("Layout is locked by another user.", other.ErrorMessage);

        // A cursor at (120, 80) over the first scene must give the other board exactly one remote
        // cursor. Its label joins the sender's name and the scene's file name.
        await board.SendCursorAsync(120, 80, board.Scenes[0]);
        var cursor = Assert.Single(other.RemoteCursors);
        await PageTestKit.Until(() => cursor.IsVisible);
        Assert.Equal(("Admin · KU01_sahne.png", 120d, 80d, true), (cursor.Label, cursor.X, cursor.Y, cursor.IsVisible));

        await board.ToggleLockCommand.ExecuteAsync(null);
        Assert.Equal(("Layout'u kilitle", false), (board.LockLabel, board.Scenes[0].IsLocked));
        await PageTestKit.Until(() => !seen.IsLocked);
        Assert.True(other.CanResizeItem(seen));
        await board.DisposeAsync();
        await other.DisposeAsync();
    });

    [Fact]
    public Task Undo_and_redo_replay_a_notes_creation_and_edit_even_after_it_comes_back_under_a_new_id() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Guid.NewGuid():N}"[..14] }))!;
        await admin.ApiClient.CreateSceneGroupAsync(project.Id, "Orman");
        var board = await OpenAsync(admin, project);
        // Reads the workspace from the server and joins its notes as id:content, separated by
        // commas. An empty string means no notes, and "x:" means note x with empty content.
        async Task<string> Stored() => string.Join(",", (await admin.ApiClient.GetProjectWorkspaceAsync(project.Id)).Notes.Select(n => $"{n.Id}:{n.Content}"));

        board.SelectToolCommand.Execute("note");
        await board.CreateNoteAsync(10, 10, 200, 120);
        var first = board.SelectedNote!.Note.Id;
        board.EditNoteContent = "Sis";
        await board.SaveNoteCommand.ExecuteAsync(null);
        Assert.Equal($"{first}:Sis", await Stored());

        // The first undo reverts the text save and leaves the note empty. The second undo deletes
        // the note, after which only redo is available.
        await board.UndoCommand.ExecuteAsync(null);
        Assert.Equal($"{first}:", await Stored());
        await board.UndoCommand.ExecuteAsync(null);
        Assert.Equal(("", false, true), (await Stored(), board.CanUndo, board.CanRedo));

        // Redoing the creation posts the note again and the server gives it a new id. The second
        // redo must then apply the saved text to that new id, not the deleted one.
        await board.RedoCommand.ExecuteAsync(null);
        var second = Assert.Single(board.CanvasItems.OfType<SceneNoteViewModel>()).Note.Id;
        Assert.NotEqual(first, second);
        await board.RedoCommand.ExecuteAsync(null);
        Assert.Equal(($"{second}:Sis", "", false), (await Stored(), board.ErrorMessage, board.CanRedo));
        Assert.Equal("Düzenleme yinelendi.", board.StatusMessage);
        await board.DisposeAsync();
    });
}
