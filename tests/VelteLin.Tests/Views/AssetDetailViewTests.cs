/*
 * Checks that a comment added through AssetDetailViewModel appears in AssetDetailView as one list
 * item holding the author's name and the text. The asset is a text file uploaded by a newly
 * registered user.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelteLin.Tests.Stub;
using VelteLin.Tests.UI;
using VelteLin.UI.ViewModels.Pages;
using VelteLin.UI.Views;
using static VelteLin.Tests.Pages.PageTestKit;

namespace VelteLin.Tests.Views;

/// <summary>The asset page's comment cards, built in code by AssetDetailView, under Avalonia.Headless.</summary>
[Collection("stub")]
public sealed class AssetDetailViewTests(StubFixture stub)
{
    [Fact]
    public Task A_posted_comment_shows_as_a_card_with_its_author_and_text() => HeadlessUi.RunAsync(async () =>
    {
        var user = await stub.Server.NewUserAsync("Deniz");
        var path = Path.Combine(Directory.CreateTempSubdirectory("veltelin-asset-").FullName, "notlar.txt");
        await File.WriteAllTextAsync(path, "Gece, yağmur.");
        var fileId = (await user.ApiClient.UploadFileAsync(path)).Id;
        // The navigation callbacks do nothing because this test never leaves the page.
        var asset = new AssetDetailViewModel(user, fileId, onBack: () => { }, openVideoReview: _ => { }, openAsset: _ => { },
            openProject: (_, _) => { }, openVersionHistory: _ => { });
        await Until(() => !asset.IsLoading);
        var window = new Window { Width = 1200, Height = 800, Content = new AssetDetailView { DataContext = asset } };
        window.Show();

        asset.CommentDraft = "Yağmur sesi eklensin";
        await asset.AddCommentCommand.ExecuteAsync(null);
        // Running the dispatcher's pending jobs lets the view build the new card before the visual
        // tree is searched. Single also proves that no other list item is shown.
        Dispatcher.UIThread.RunJobs();
        var card = window.GetVisualDescendants().OfType<ListBoxItem>().Single();
        Assert.Equal(["Deniz", "Yağmur sesi eklensin"],
            card.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text));
        window.Close();
    });
}
