/*
 * Drives the asset page, the video review and the scenario editor view models on the headless UI
 * thread against the in-process stub server. Each test registers a fresh user, uploads a file
 * through that client's API, builds the view model, polls until loading or connecting is done,
 * runs its commands, then often builds a second view model to read back what the server stored.
 * The "stub" collection shares one server and runs these tests one at a time.
 */
using System.Text;
using VelteLin.Core;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.Tests.Pages;

/// <summary>The asset page and video review as FilesModule opens them, and the scenario editor as
/// ProjectsModule opens it, against the stand-in.</summary>
[Collection("stub")]
public sealed class FileReviewPageTests(StubFixture stub)
{
    /// <summary>
    /// Writes the text to a real file so the upload carries the given name, then returns the id the
    /// server assigned.
    /// </summary>
    private static async Task<string> UploadAsync(AppServices services, string name, string text)
    {
        // Each call gets its own temporary folder, so tests reusing a name like "notlar.txt" never
        // share a path.
        var path = Path.Combine(Directory.CreateTempSubdirectory("veltelin-review-").FullName, name);
        await File.WriteAllTextAsync(path, text);
        return (await services.ApiClient.UploadFileAsync(path)).Id;
    }

    /// <summary>
    /// Every navigation callback does nothing except openVideoReview, which records the opened id
    /// in the list so a test can check whether the page tried to open a review.
    /// </summary>
    private static AssetDetailViewModel OpenAsset(AppServices services, string fileId, List<string> reviews) => new(
        services, fileId, onBack: () => { }, openVideoReview: reviews.Add, openAsset: _ => { },
        openProject: (_, _) => { }, openVersionHistory: _ => { });

    [Fact]
    public Task An_asset_opens_with_its_text_and_a_comment_posted_on_it_is_there_when_it_is_opened_again() => HeadlessUi.RunAsync(async () =>
    {
        var user = await stub.Server.NewUserAsync("Deniz");
        var fileId = await UploadAsync(user, "notlar.md", "# Sahne 4\nGece, yağmur.");
        var reviews = new List<string>();
        var asset = OpenAsset(user, fileId, reviews);
        await PageTestKit.Until(() => !asset.IsLoading);

        Assert.Equal(("notlar.md", true, true, "# Sahne 4\nGece, yağmur."), (asset.FileName, asset.IsText, asset.IsMarkdown, asset.TextContent));
        asset.CommentDraft = "Yağmur sesi eklensin";
        await asset.AddCommentCommand.ExecuteAsync(null);
        // A successful post clears the error and the draft and sets the status line.
        Assert.Equal(("", "Comment added.", ""), (asset.ErrorMessage, asset.StatusMessage, asset.CommentDraft));

        // A second view model loads from the server again, so the check proves the comment was
        // stored rather than only kept in the first page's list.
        var again = OpenAsset(user, fileId, reviews);
        await PageTestKit.Until(() => !again.IsLoading);
        Assert.Equal(("Yağmur sesi eklensin", "Deniz"), (Assert.Single(again.Comments).Content, again.Comments[0].AuthorName));
        Assert.Empty(reviews);
    });

    [Fact]
    public Task Files_staged_on_a_comment_are_stored_under_their_own_names() => HeadlessUi.RunAsync(async () =>
    {
        var user = await stub.Server.NewUserAsync("Deniz");
        var fileId = await UploadAsync(user, "layout.png", "not really a picture");
        var asset = OpenAsset(user, fileId, []);
        await PageTestKit.Until(() => !asset.IsLoading);
        // Both attachments share the same two-byte stream; only their names are checked after the
        // post.
        foreach (var name in new[] { "l_grid_c.png", "notlar.txt" })
            asset.PendingAttachments.Add(new(new() { Name = name, OpenReadAsync = _ => Task.FromResult<Stream>(new MemoryStream([1, 2])) }));

        await asset.AddCommentCommand.ExecuteAsync(null);

        var again = OpenAsset(user, fileId, []);
        await PageTestKit.Until(() => !again.IsLoading);
        // Names come back in the order they were staged and unchanged, underscores included.
        Assert.Equal(["l_grid_c.png", "notlar.txt"], Assert.Single(again.Comments).Attachments.Select(a => a.Name));
    });

    [Fact]
    public Task A_comment_asking_for_a_task_without_a_project_is_not_posted_until_one_is_chosen() => HeadlessUi.RunAsync(async () =>
    {
        var user = await stub.Server.NewUserAsync("Deniz");
        var fileId = await UploadAsync(user, "notlar.txt", "Sahne 4");
        var asset = OpenAsset(user, fileId, []);
        await PageTestKit.Until(() => !asset.IsLoading);
        asset.CommentDraft = "Ses düşük";
        // The task option is on, but no project or section has been chosen.
        asset.CreateTaskWithComment = true;

        await asset.AddCommentCommand.ExecuteAsync(null);

        // The draft stays, so the text is not lost when the post is refused.
        Assert.Equal(("Choose a project and section for the task.", "Ses düşük"), (asset.ErrorMessage, asset.CommentDraft));
        var again = OpenAsset(user, fileId, []);
        await PageTestKit.Until(() => !again.IsLoading);
        Assert.Empty(again.Comments);
    });

    [Fact]
    public Task A_text_too_large_to_preview_cannot_be_saved_over_with_its_notice() => HeadlessUi.RunAsync(async () =>
    {
        var user = await stub.Server.NewUserAsync("Deniz");
        // The text is 2,100,000 ASCII characters, so its UTF-8 bytes match the string one for one
        // when it is downloaded back below.
        var text = new string('a', 2_100_000);
        var fileId = await UploadAsync(user, "log.txt", text);
        var asset = OpenAsset(user, fileId, []);
        await PageTestKit.Until(() => !asset.IsLoading);

        asset.BeginEditTextCommand.Execute(null);
        await asset.SaveTextCommand.ExecuteAsync(null);

        Assert.False(asset.CanEditText);
        // The download must equal the original text after edit and save were attempted.
        Assert.Equal(text, Encoding.UTF8.GetString(await user.ApiClient.DownloadFileAsync(fileId)));
    });

    [Fact]
    public Task A_comment_added_at_a_timecode_in_video_review_reaches_another_reviewer_in_timecode_order() => HeadlessUi.RunAsync(async () =>
    {
        var director = await stub.Server.NewUserAsync("Yönetmen");
        var editor = await stub.Server.NewUserAsync("Kurgucu");
        var fileId = await UploadAsync(director, "bolum3.mp4", "not really a video");
        var review = new VideoReviewViewModel(director, fileId, onBack: () => { });
        var other = new VideoReviewViewModel(editor, fileId, onBack: () => { });
        // Both pages must be connected before posting, or the second one could miss the live
        // pushes.
        await PageTestKit.Until(() => review.IsConnected && other.IsConnected);

        // The comments are posted out of order: 83.45 s first, then 12 s. The expected labels are
        // 01:23.4 and 00:12.0, and the list is sorted by timecode.
        review.TimecodeSeconds = 83.45;
        review.CommentDraft = "Kesme erken";
        await review.AddCommentCommand.ExecuteAsync(null);
        review.TimecodeSeconds = 12;
        review.CommentDraft = "Ses düşük";
        await review.AddCommentCommand.ExecuteAsync(null);

        Assert.Equal(["00:12.0 Ses düşük", "01:23.4 Kesme erken"], review.Comments.Select(c => $"{c.TimecodeLabel} {c.Content}"));
        // The other reviewer receives both comments through its socket, and also in timecode
        // order.
        await PageTestKit.Until(() => other.Comments.Count == 2);
        Assert.Equal(["Ses düşük", "Kesme erken"], other.Comments.Select(c => c.Content));
        Assert.Equal(("", "bolum3.mp4"), (review.ErrorMessage, review.FileName));
        // Disposing each page closes its connection before the server is stopped.
        await review.DisposeAsync();
        await other.DisposeAsync();
    });

    [Fact]
    public Task A_scenario_opened_edited_and_saved_comes_back_with_the_new_text() => HeadlessUi.RunAsync(async () =>
    {
        var writer = await stub.Server.NewUserAsync("Senarist");
        var fileId = await UploadAsync(writer, "senaryo.txt", "İÇ. MUTFAK - GECE");
        var scenario = new ScenarioEditorViewModel(writer, fileId, onBack: () => { });
        await PageTestKit.Until(() => !scenario.IsLoading);
        Assert.Equal(("senaryo.txt", "İÇ. MUTFAK - GECE"), (scenario.FileName, scenario.Content));

        scenario.Content += "\nAyşe çayı demler.";
        await scenario.SaveCommand.ExecuteAsync(null);
        Assert.Equal(("", "Scenario saved."), (scenario.ErrorMessage, scenario.StatusMessage));

        var again = new ScenarioEditorViewModel(writer, fileId, onBack: () => { });
        await PageTestKit.Until(() => !again.IsLoading);
        Assert.Equal("İÇ. MUTFAK - GECE\nAyşe çayı demler.", again.Content);
        // The stored bytes equal the UTF-8 encoding of the reopened content, so the Turkish
        // letters survive the round trip.
        Assert.Equal(Encoding.UTF8.GetBytes(again.Content), await writer.ApiClient.DownloadFileAsync(fileId));
    });
}
