/*
 * Owns the file explorer page, every page reached from it (asset detail, video review, version
 * history, upload staging, shared library) and the share-link page. Each opener checks its
 * argument, then navigates through a factory, so each page is built only at navigation time. Every
 * sub-page's back action builds a new explorer. The "file.open", "video.review" and "share.open"
 * intents route into the same openers, so other modules reach these pages without holding a
 * reference to this one.
 */
using VelteLin.UI.Controls;
using VelteLin.UI.ViewModels;
using VelteLin.UI.ViewModels.Overlays;
using VelteLin.UI.ViewModels.Pages;

namespace VelteLin.UI.Modules;

public sealed class FilesModule : ShellModule
{
    private IShellHost? _host;

    public override string Key => "files";
    public override IReadOnlyList<string> FeatureKeys => [];
    public override IReadOnlyList<ShellNavItem> NavItems =>
    [
        new("files", "Files", "FolderOutline", SortOrder: 30)
    ];

    /// <summary>The naming overlay every upload through UploadWithNamingAsync waits on when a folder's rules refuse a name.</summary>
    public override IReadOnlyList<ShellChrome> Chrome => _host is null
        ? []
        : [new(ChromeSlot.Overlay, UploadNamingViewModel.Shared(_host.Services), View: () => new UploadNamingPanel())];

    public override void Attach(IShellHost host)
    {
        _host = host;
        host.OnIntent("file.open", arg => OpenAsset(arg as string));
        host.OnIntent("video.review", arg => OpenVideoReview(arg as string));
        host.OnIntent("share.open", arg => OpenShare(arg as string));
    }

    public override void Detach() => _host = null;

    public override ViewModelBase? CreatePage(string navId) => navId switch
    {
        "files" => Explorer(),
        "share" => ShareLink(),
        _ => null
    };

    public override string? NavIdFor(ViewModelBase page) => page switch
    {
        FileExplorerViewModel or VideoReviewViewModel or AssetDetailViewModel
            or FileVersionHistoryViewModel or UploadStagingViewModel or SharedLibraryViewModel => "files",
        ShareLinkViewModel => "share",
        _ => null
    };

    /// <summary>
    /// The six delegates are passed by position, so their order must match the constructor's
    /// parameter order.
    /// </summary>
    private FileExplorerViewModel Explorer() => new(
        Host().Services,
        OpenVideoReview,
        OpenAsset,
        OpenVersionHistory,
        OpenUploadStaging,
        OpenShare,
        OpenSharedLibrary);

    /// <summary>
    /// Goes back by building a new explorer instance rather than returning to an earlier one.
    /// </summary>
    private void GoBack() => Host().NavigateAsync(Explorer);

    private void OpenAsset(string? fileId)
    {
        // A null or blank id does nothing; this includes an intent whose argument is not a string,
        // because the as-cast yields null.
        if (string.IsNullOrWhiteSpace(fileId)) return;
        var host = Host();
        host.NavigateAsync(() => new AssetDetailViewModel(
            host.Services,
            fileId,
            onBack: GoBack,
            openVideoReview: OpenVideoReview,
            openAsset: OpenAsset,
            openProject: (projectId, projectName) => host.Dispatch("task.open", new OpenTaskBoardIntent(projectId, projectName)),
            openVersionHistory: OpenVersionHistory));
    }

    private void OpenVideoReview(string? fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId)) return;
        var host = Host();
        host.NavigateAsync(() => new VideoReviewViewModel(host.Services, fileId, onBack: GoBack));
    }

    private void OpenVersionHistory(string? fileId)
    {
        if (string.IsNullOrWhiteSpace(fileId)) return;
        var host = Host();
        host.NavigateAsync(() => new FileVersionHistoryViewModel(host.Services, fileId, onBack: GoBack));
    }

    /// <summary>
    /// Unlike the other openers, this passes a null folder id through unchecked. Both leaving and
    /// finishing the upload return to the explorer.
    /// </summary>
    private void OpenUploadStaging(string? folderId)
    {
        var host = Host();
        host.NavigateAsync(() => new UploadStagingViewModel(
            host.Services,
            folderId,
            onBack: GoBack,
            onComplete: GoBack));
    }

    private void OpenSharedLibrary()
    {
        var host = Host();
        host.NavigateAsync(() => new SharedLibraryViewModel(
            host.Services,
            goBack: GoBack,
            openAsset: OpenAsset,
            openVideoReview: OpenVideoReview));
    }

    private void OpenShare(string? token) =>
        Host().NavigateAsync(() => ShareLink(token));

    /// <summary>
    /// A blank token is normalised to null. As a result, the "share" nav id and a share.open intent
    /// with a blank argument build the same page.
    /// </summary>
    private ShareLinkViewModel ShareLink(string? token = null) => new(
        Host().Services,
        string.IsNullOrWhiteSpace(token) ? null : token,
        goBack: GoBack);

    private IShellHost Host() => _host ?? throw new InvalidOperationException("FilesModule is not attached.");
}
