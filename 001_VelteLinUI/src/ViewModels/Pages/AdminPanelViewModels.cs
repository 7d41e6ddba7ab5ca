/*
 * Turns core admin records (events, storage users and files, trash entries) into display rows
 * whose text is built once in each constructor, so later changes to a source object are not shown
 * until a new row is made. The toggle and option classes differ: their flags are generated
 * observable properties, so changes reach bound views.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

public sealed class AdminActivityRow
{
    public AdminActivityRow(AdminEvent item)
    {
        // Null actor fields fall back from name to identifier to "-"; an empty name is kept as is,
        // because ?? only replaces null.
        Summary = $"{item.OccurredAt} · {item.Category}/{item.Action} · {item.ActorName ?? item.ActorIdentifier ?? "-"} → {item.Outcome}";
    }

    public string Summary { get; }
}

public partial class AdminIdToggleViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsAdminOnly from this field and raises change notifications whenever
    /// it is set.
    /// </summary>
    [ObservableProperty] private bool _isAdminOnly;

    public AdminIdToggleViewModel(string id, string label, bool isAdminOnly)
    {
        Id = id;
        Label = label;
        IsAdminOnly = isAdminOnly;
    }

    public string Id { get; }
    public string Label { get; }
}

public sealed class AdminStorageUserRow
{
    public AdminStorageUserRow(AdminStorageUser user)
    {
        DisplayName = user.DisplayName;
        Email = user.Email;
        Summary = $"{user.FileCount} files · {Format(user.StorageBytes)}";
    }

    public string DisplayName { get; }
    public string Email { get; }
    public string Summary { get; }

    /// <summary>
    /// Sizes of 1 MiB and up are shown in MB, and smaller ones in KB with at most one decimal. For
    /// example, 1536 gives "1.5 KB", 2097152 gives "2 MB" and 100 gives "0.1 KB".
    /// </summary>
    private static string Format(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1024.0:0.#} KB";
}

public sealed class AdminStorageFileRow
{
    public AdminStorageFileRow(AdminStorageFile file)
    {
        Name = file.Name;
        Summary = Format(file.SizeBytes) + " · " + (file.UploaderName ?? "-");
    }
    public string Name { get; }
    public string Summary { get; }

    /// <summary>
    /// Uses the same MB/KB split as the storage user row, so 512 bytes shows as "0.5 KB".
    /// </summary>
    private static string Format(long bytes) =>
        bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1024.0:0.#} KB";
}

public sealed class WorkerDetailFieldRow
{
    public WorkerDetailFieldRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }
    public string Value { get; }
}

public sealed class TrashItemViewModel
{
    /// <summary>
    /// Because the constructor is private, rows come only from FromFile or FromFolder, and each
    /// factory fixes IsFile.
    /// </summary>
    private TrashItemViewModel(string id, string name, string meta, bool isFile)
    {
        Id = id;
        Name = name;
        Meta = meta;
        IsFile = isFile;
    }

    public string Id { get; }
    public string Name { get; }
    public string Meta { get; }
    public bool IsFile { get; }

    /// <summary>
    /// Meta joins the uploader and the expiry, putting "-" in place of either one when it is null.
    /// </summary>
    public static TrashItemViewModel FromFile(TrashFile file) => new(
        file.Id,
        file.Name,
        (file.UploaderName ?? "-") + " · expires " + (file.ExpiresAt ?? "-"),
        true);

    public static TrashItemViewModel FromFolder(TrashFolder folder) => new(
        folder.Id,
        folder.Name,
        "folder · expires " + (folder.ExpiresAt ?? "-"),
        false);
}

public sealed partial class ReportDepartmentOption : ObservableObject
{
    /// <summary>
    /// The generated IsSelected property notifies listeners whenever it changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public ReportDepartmentOption(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
}
