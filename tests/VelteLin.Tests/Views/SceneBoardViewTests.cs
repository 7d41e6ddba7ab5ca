/*
 * Checks the scene board view's pointer handling and its background context menu in headless
 * Avalonia windows. The first test creates a note, drags its frame and then its resize grip, and
 * checks both the view model and the stored workspace. The second uploads a scene layout with a
 * background image and checks that the background frame's menu carries the upload command. Both
 * tests wait for IsConnected before showing the view and dispose the board at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core.Models;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The scene board view's own pointer handling, under Avalonia.Headless against the stand-in.</summary>
[Collection("stub")]
public sealed class SceneBoardViewTests(StubFixture stub)
{
    [Fact]
    public Task A_note_dragged_on_the_board_moves_and_its_corner_grip_resizes_it() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Tag()}" }))!;
        // A scene group is created before the board view model is built on the project.
        await admin.ApiClient.CreateSceneGroupAsync(project.Id, "Orman");
        var board = new SceneBoardViewModel(admin, project.Id, project.Name, onBack: () => { });
        await Until(() => board.IsConnected);
        // The note tool is selected first. CreateNoteAsync places the note at (100, 100) with size
        // 200 by 120, and it is then read back as the selected note.
        board.SelectToolCommand.Execute("note");
        await board.CreateNoteAsync(100, 100, 200, 120);
        var note = board.SelectedNote!;
        var window = new Window { Width = 1200, Height = 800, Content = new SceneBoardView { DataContext = board } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Presses at a point inside a visual, moves halfway and then the full offset, and releases
        // there, so the view gets two move events for one drag.
        void Drag(Visual from, Point at, Vector by)
        {
            var start = from.TranslatePoint(at, window)!.Value;
            window.MouseDown(start, MouseButton.Left);
            window.MouseMove(start + by / 2);
            window.MouseMove(start + by);
            window.MouseUp(start + by, MouseButton.Left);
        }

        var frame = window.GetVisualDescendants().OfType<CanvasItemFrame>().Single();
        // Dragging the frame by (50, 40) moves the note from (100, 100) to (150, 140).
        Drag(frame, new Point(60, 40), new Vector(50, 40));
        await Until(() => (note.Note.X, note.Note.Y) == (150, 140));

        // Layout is flushed after the move so the grip's position follows the moved frame.
        Dispatcher.UIThread.RunJobs();
        var grip = frame.GetVisualDescendants().OfType<CanvasResizeGrip>().Single();
        // The grip is pressed 7 pixels into its corner and dragged by (60, 30), so 200 by 120
        // becomes 260 by 150.
        Drag(grip, new Point(7, 7), new Vector(60, 30));
        await Until(() => (note.Note.Width, note.Note.Height) == (260, 150));
        var stored = (await admin.ApiClient.GetProjectWorkspaceAsync(project.Id)).Notes.Single();
        // The stored note must match the view model, which shows that both the move and the resize
        // were saved.
        Assert.Equal((150d, 140d, 260d, 150d), (stored.X, stored.Y, stored.Width, stored.Height));
        window.Close();
        await board.DisposeAsync();
    });

    [Fact]
    public Task A_scene_with_a_background_shows_it_on_the_board() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var project = (await admin.ApiClient.CreateProjectAsync(new CreateProjectRequest { Name = $"Pilot {Tag()}" }))!;
        var group = await admin.ApiClient.CreateSceneGroupAsync(project.Id, "Orman");
        var png = Path.Combine(Path.GetTempPath(), $"bg-{Tag()}.png");
        // The image is written from the base64 text to a uniquely named temp file.
        File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        // Uploading the layout yields one scene, whose id is taken from SceneOrder.
        var scene = (await admin.ApiClient.UploadSceneLayoutsAsync(project.Id, group.Id, [png])).SceneOrder.Single();
        // The same file is then assigned as that scene's background.
        await admin.ApiClient.AssignSceneBackgroundAsync(project.Id, scene, png);
        var board = new SceneBoardViewModel(admin, project.Id, project.Name, onBack: () => { });
        await Until(() => board.IsConnected);
        var window = new Window { Width = 1200, Height = 800, Content = new SceneBoardView { DataContext = board } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var background = window.GetVisualDescendants().OfType<CanvasItemFrame>().Single(f => f.DataContext is SceneBackgroundItemViewModel);
        // The first item of the background frame's context menu must be bound to the board's
        // upload command instance itself.
        Assert.Same(board.UploadBackgroundCommand, ((MenuItem)background.ContextMenu!.Items[0]!).Command);
        window.Close();
        await board.DisposeAsync();
    });
}
