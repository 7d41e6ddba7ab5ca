/*
 * Drives the file explorer view in a headless Avalonia window with simulated clicks and a
 * drag-and-drop, then checks the result on the explorer's view model and on the server. Each test
 * creates its own folders through the admin's API client and opens the explorer inside one of them
 * with ShowInFolderAsync. PointOnCard finds cards by their files-card class and item name, and
 * Click presses on them. The tests wait on view-model state through Until, except where a fixed
 * pause is needed so that two clicks count as separate taps instead of a double click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Core;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The file explorer view's own code: its cards' tap handlers and its drop target.</summary>
[Collection("stub")]
public sealed class FilesViewTests(StubFixture stub)
{
    /// <summary>The explorer, built as FilesModule builds it, shown in a window inside a new folder.</summary>
    private static async Task<(Window Window, FileExplorerViewModel Explorer)> ShowInFolderAsync(AppServices admin, string folderId)
    {
        // Every callback passed in is a no-op, so the test sees only the view model's own state
        // changes.
        var explorer = new FileExplorerViewModel(admin, _ => { }, _ => { }, _ => { }, _ => { }, _ => { }, () => { });
        // The root listing loads asynchronously. Waiting until the new folder appears and loading
        // has stopped keeps the Single lookup below from throwing.
        await Until(() => !explorer.IsLoading && explorer.Items.Any(i => i.Id == folderId));
        await explorer.OpenItemCommand.ExecuteAsync(explorer.Items.Single(i => i.Id == folderId));
        await Until(() => !explorer.IsLoading);
        // A fixed window size gives the cards concrete bounds. RunJobs then flushes pending layout
        // and binding work, so the visual tree exists before callers search it.
        var window = new Window { Width = 1200, Height = 900, Content = new FileExplorerView { DataContext = explorer } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, explorer);
    }

    /// <summary>A point on the card's lower edge, below its icon and labels.</summary>
    private static Point PointOnCard(Window window, string name)
    {
        // Only effectively visible cards match. First throws if no card with that name has been
        // drawn yet.
        var card = window.GetVisualDescendants().OfType<Border>()
            .First(b => b.IsEffectivelyVisible && b.Classes.Contains("files-card") && b.DataContext is ExplorerItemViewModel item && item.Name == name);
        // The point is at the horizontal centre, 4 pixels above the bottom edge. For a card 160
        // high this is y = 156 in card coordinates, translated into window coordinates for the
        // mouse events.
        return card.TranslatePoint(new Point(card.Bounds.Width / 2, card.Bounds.Height - 4), window)!.Value;
    }

    /// <summary>
    /// A press followed at once by a release at the same point, which the view handles as one tap.
    /// </summary>
    private static void Click(Window window, Point at)
    {
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
    }

    [Fact]
    public Task A_click_on_a_folder_card_enters_it_and_a_double_click_on_an_image_opens_its_preview() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var parent = await admin.ApiClient.CreateFolderAsync(new() { Name = $"Shots {Tag()}" });
        var child = await admin.ApiClient.CreateFolderAsync(new() { Name = "Layouts", ParentId = parent.Id });
        var png = Path.Combine(Directory.CreateTempSubdirectory("veltelin-view-").FullName, "frame.png");
        // Only a few bytes are written. The test needs an item named .png to count as an image,
        // not a full image file.
        File.WriteAllBytes(png, [0x89, 0x50, 0x4E, 0x47]);
        await admin.ApiClient.UploadFileAsync(png, child.Id);
        var (window, explorer) = await ShowInFolderAsync(admin, parent.Id);

        Click(window, PointOnCard(window, "Layouts"));
        // Entering the folder reloads the items. Waiting for exactly one item, the uploaded file,
        // ensures the child's cards have replaced the parent's before one is looked up.
        await Until(() => explorer.CurrentFolderId == child.Id && !explorer.IsLoading && explorer.Items.Count == 1);
        // Flushes layout so the new card has bounds before PointOnCard measures it.
        Dispatcher.UIThread.RunJobs();
        var image = PointOnCard(window, "frame.png");
        await Task.Delay(600); // past the double-click time, so the folder click doesn't count
        Click(window, image);
        // After a single click the preview must still be hidden. Only the second click within the
        // double-click time opens it.
        Assert.False(explorer.MediaViewer.IsVisible);
        Click(window, image);

        await Until(() => explorer.MediaViewer.IsVisible);
        window.Close();
    });

    [Fact]
    public Task In_the_list_layout_items_are_rows_one_under_another_and_a_click_on_a_folder_row_enters_it() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var parent = await admin.ApiClient.CreateFolderAsync(new() { Name = $"Shots {Tag()}" });
        var child = await admin.ApiClient.CreateFolderAsync(new() { Name = "Layouts", ParentId = parent.Id });
        await admin.ApiClient.CreateFolderAsync(new() { Name = "Renders", ParentId = parent.Id });
        var (window, explorer) = await ShowInFolderAsync(admin, parent.Id);

        explorer.SetViewLayoutCommand.Execute("list");
        Dispatcher.UIThread.RunJobs();
        var (layouts, renders) = (PointOnCard(window, "Layouts"), PointOnCard(window, "Renders"));
        // The rows share a left edge and the first lies above the second, which tells a vertical
        // list apart from cards placed side by side.
        Assert.True(layouts.Y < renders.Y && layouts.X == renders.X);
        Click(window, layouts);

        await Until(() => explorer.CurrentFolderId == child.Id);
        window.Close();
    });

    [Fact]
    public Task A_file_dropped_on_the_explorer_is_uploaded_into_the_open_folder() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var folder = await admin.ApiClient.CreateFolderAsync(new() { Name = $"Drops {Tag()}" });
        var (window, explorer) = await ShowInFolderAsync(admin, folder.Id);
        var dropped = Path.Combine(Directory.CreateTempSubdirectory("veltelin-drop-").FullName, "sc12.txt");
        File.WriteAllText(dropped, "storyboard notes");
        var data = new DataTransfer();
        // The dropped item is a storage file resolved from a real temp path, so the drop handler
        // gets a file it can read and upload.
        data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(dropped)))!));

        // DragEnter is sent before Drop at the same point. (600, 450) is the centre of the 1200 by
        // 900 window.
        window.DragDrop(new Point(600, 450), RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        window.DragDrop(new Point(600, 450), RawDragEventType.Drop, data, DragDropEffects.Copy);

        // Completion is detected through the status text and the end of the reload. The server
        // listing must then hold exactly the one dropped name.
        await Until(() => explorer.UploadStatus == "Upload complete." && !explorer.IsLoading);
        Assert.Equal(["sc12.txt"], (await admin.ApiClient.ListFilesAsync(folder.Id)).Select(f => f.Name));
        window.Close();
    });
}
