using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>One entry of the explorer's tag filter; the entry without an id lists every tag.</summary>
public sealed record TagFilterOption(string? Id, string Name)
{
    public static TagFilterOption All { get; } = new(null, "All tags");
}

/// <summary>A lifetime offered for a new share link.</summary>
public sealed record ShareExpiresOption(int Hours, string Label);

/// <summary>A folder type offered when creating a folder ("normal" or "export").</summary>
public sealed record FolderTypeOption(string Value, string Label);

/// <summary>One crumb of the explorer's path; the root and Main both have no folder id.</summary>
public sealed record BreadcrumbItemViewModel(string? FolderId, string Label, bool IsMain, bool IsExportSegment, Folder? Folder)
{
    /// <summary>A crumb whose folder mirrors another folder.</summary>
    public bool IsLinkSegment => Folder?.IsLink == true;

    /// <summary>Every crumb but the root (no folder, not Main) follows a separator.</summary>
    public bool IsNotFirst => FolderId is not null || IsMain;
}

/// <summary>One share link of the resource open in the share dialog.</summary>
public sealed class ShareLinkRowViewModel(ShareLinkItem link, string publicUrl)
{
    public string Token => link.Token;
    public string PublicUrl => publicUrl;

    public string KindLabel => link.HasPassword ? "Link · password" : "Link";

    public string Detail => link.ExpiresAt is null ? "No expiry" : $"Expires {VersionHistoryItemViewModel.FormatDate(link.ExpiresAt)}";
}
