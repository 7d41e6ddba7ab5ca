/*
 * Drives the file explorer, share link, upload staging and version history view models against the
 * server. Picked wraps a byte array as a picked file, and OpenFolderAsync opens a listed folder
 * and waits for its listing. The tests cover creating a folder and uploading into it, making a
 * share link and opening it as a signed-out client, staging two uploads into one folder, and
 * restoring an earlier file version. Each result is then checked through ApiClient.
 */
using VelteLin.Core.Services;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Pages;

/// <summary>The file explorer and share pages against the stand-in, built as FilesModule builds them.</summary>
[Collection("stub")]
public sealed class FilesPageTests(StubFixture stub)
{
    /// <summary>
    /// OpenReadAsync returns a new MemoryStream over the same array on each call, so the content
    /// can be read more than once.
    /// </summary>
    private static PickedFile Picked(string name, byte[] content) =>
        new() { Name = name, OpenReadAsync = _ => Task.FromResult<Stream>(new MemoryStream(content)) };

    /// <summary>Opens the folder named <paramref name="name"/> from the explorer's current listing.</summary>
    private static async Task OpenFolderAsync(FileExplorerViewModel explorer, string name)
    {
        await explorer.OpenItemCommand.ExecuteAsync(explorer.Items.Single(i => i.Name == name));
        // Opening a folder starts a reload; once IsLoading drops, Items and CurrentPathLabel
        // describe the opened folder.
        await Until(() => !explorer.IsLoading);
    }

    [Fact]
    public Task A_folder_is_created_and_a_file_uploaded_into_it() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var explorer = new FileExplorerViewModel(admin, _ => { }, _ => { }, _ => { }, _ => { }, _ => { }, () => { });
        await Until(() => !explorer.IsLoading);
        var name = $"Layouts {Tag()}";

        explorer.NewFolderName = name;
        await explorer.CreateFolderCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, explorer.ErrorMessage);
        await OpenFolderAsync(explorer, name);
        // IsEmpty confirms that the new folder was entered and holds nothing before the upload.
        Assert.Equal((name, true), (explorer.CurrentPathLabel, explorer.IsEmpty));

        await explorer.UploadPickedFilesAsync([Picked("sc04.png", [0x89, 0x50, 0x4E, 0x47])]);

        Assert.Equal((string.Empty, "Upload complete."), (explorer.ErrorMessage, explorer.UploadStatus));
        var item = Assert.Single(explorer.Items);
        Assert.Equal(("sc04.png", explorer.CurrentFolderId), (item.Name, item.File!.FolderId));
        // Downloading by id checks that the exact bytes given to Picked reached the server.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], await admin.ApiClient.DownloadFileAsync(item.File.Id));
    });

    [Fact]
    public Task A_share_link_made_in_the_explorer_opens_for_someone_signed_out() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var name = $"Teslim {Tag()}";
        await admin.ApiClient.CreateFolderAsync(new() { Name = name });
        string? opened = null;
        // The fifth callback receives the share token the explorer opens, so the test can hand
        // that token to a separate client.
        var explorer = new FileExplorerViewModel(admin, _ => { }, _ => { }, _ => { }, _ => { }, token => opened = token, () => { });
        await Until(() => !explorer.IsLoading);
        await OpenFolderAsync(explorer, name);
        await explorer.UploadPickedFilesAsync([Picked("bolum1.mp4", [1, 2, 3])]);

        explorer.SelectItemCommand.Execute(explorer.Items.Single(i => i.Name == "bolum1.mp4"));
        await explorer.ShareSelectedCommand.ExecuteAsync(null);
        await explorer.CreateShareLinkCommand.ExecuteAsync(null);
        var row = Assert.Single(explorer.ShareLinks);
        await explorer.OpenShareTokenCommand.ExecuteAsync(row);
        // The token passed to the callback must be the row's own, and the share dialog is expected
        // closed once the link has been opened.
        Assert.Equal((row.Token, false), (opened, explorer.ShowShareDialog));

        // ClientAsync gives services with no login, so the share page is checked as a signed-out
        // visitor.
        var visitor = await stub.Server.ClientAsync();
        var page = new ShareLinkViewModel(visitor, opened, goBack: () => { });
        await Until(() => page.HasInfo);
        Assert.Equal(("bolum1.mp4", true, true), (page.Info!.Name, page.IsFileShare, page.ShowContent));
    });

    [Fact]
    public Task Staged_files_upload_together_into_the_chosen_folder() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        var folder = await admin.ApiClient.CreateFolderAsync(new() { Name = $"Sahne {Tag()}" });
        var completed = 0;
        var staging = new UploadStagingViewModel(admin, folder.Id, onBack: () => { }, onComplete: () => completed++);
        // Waits until the folder id given to the constructor has been resolved into SelectedFolder
        // before any files are staged.
        await Until(() => staging.SelectedFolder?.FolderId == folder.Id);

        await staging.AddPickedFilesAsync([Picked("a.png", [1]), Picked("b.png", [2, 2])]);
        Assert.Equal((true, "Upload 2 file(s)"), (staging.CanUpload, staging.UploadButtonText));
        await staging.UploadCommand.ExecuteAsync(null);

        Assert.Equal(("Upload complete.", false), (staging.StatusMessage, staging.CanUpload));
        Assert.All(staging.Items, i => Assert.Equal(("Done", 1.0), (i.StatusText, i.Progress)));
        // The names are compared in order, so the folder listing is expected to return a.png
        // before b.png.
        Assert.Equal(["a.png", "b.png"], (await admin.ApiClient.ListFilesAsync(folder.Id)).Select(f => f.Name));
        staging.ClearCompletedCommand.Execute(null);
        staging.ViewFilesCommand.Execute(null);
        // completed counts onComplete calls. ViewFilesCommand is expected to call it once, and
        // after ClearCompletedCommand no items remain because every item finished.
        Assert.Equal((false, 1), (staging.HasItems, completed));
    });

    [Fact]
    public Task An_older_version_is_restored_from_the_version_history() => HeadlessUi.RunAsync(async () =>
    {
        var admin = await stub.Server.AdminAsync();
        // The temp directory holds one script.txt, which is written, uploaded, rewritten and then
        // sent again as new content for the same file id.
        var dir = Directory.CreateTempSubdirectory("veltelin-version-").FullName;
        File.WriteAllBytes(Path.Combine(dir, "script.txt"), [1]);
        var file = await admin.ApiClient.UploadFileAsync(Path.Combine(dir, "script.txt"));
        File.WriteAllBytes(Path.Combine(dir, "script.txt"), [2, 2]);
        await admin.ApiClient.ReplaceFileContentAsync(file.Id, Path.Combine(dir, "script.txt"));

        var history = new FileVersionHistoryViewModel(admin, file.Id, onBack: () => { });
        await Until(() => history.HasVersions && !history.IsLoading);
        Assert.Equal(["v2", "v1"], history.Versions.Select(v => v.VersionLabel));
        // The newest version comes first and is current, so only the older one may be restored.
        Assert.Equal((true, false, true), (history.Versions[0].IsCurrent, history.Versions[0].CanRestore, history.Versions[1].CanRestore));

        await history.RestoreVersionCommand.ExecuteAsync(history.Versions[1]);

        Assert.Equal((string.Empty, "v1 restored."), (history.ErrorMessage, history.StatusMessage));
        Assert.Equal([1], await admin.ApiClient.DownloadFileAsync(file.Id));
        // After the restore, the first entry is still the current one, and the download returns
        // the single byte written for v1.
        Assert.True(history.Versions[0].IsCurrent);
    });
}
