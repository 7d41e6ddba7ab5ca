using System;
using System.Collections.Generic;
using System.Linq;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

/// <summary>
/// Paylaşılan klasör bölümü: explorer köklerinde başka dairelerden paylaşılan klasörlerin
/// etiketi, sırası ve paylaşma izni.
/// </summary>
public static class SharedFolderSection
{
    public const string Heading = "Paylaşılan";

    public const string Explanation =
        "Sharing makes this folder visible to selected departments. It does not change " +
        "who may write in it or delete from it — read-only, permissions and export rules " +
        "all still apply.";

    /// <summary>Kaynak görünür etiketi: paylaşan departman işaretli ise "Paylaşılan · {kaynak}".</summary>
    public static string Label(Folder folder)
    {
        var source = folder.SharedFromDepartmentName;
        // Blank or whitespace source falls back to the bare heading; e.g. "  Finance " yields
        // "Paylaşılan · Finance".
        return string.IsNullOrWhiteSpace(source) ? Heading : $"Paylaşılan · {source.Trim()}";
    }

    /// <summary>
    /// Explorer sütun kökleri: önce sahip dairenin kendi kökleri (isim sırasıyla), sonra
    /// Paylaşılan bölümü. Çakışan kimlik yalnızca ilk halkaya gider; ikinci kere
    /// aynı klasör atanmaz.
    /// </summary>
    public static IReadOnlyList<ExplorerRootRow> Order(
        IEnumerable<Folder> roots,
        IEnumerable<Folder> shared)
    {
        var rows = new List<ExplorerRootRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var folder in Sorted(roots))
        {
            // Empty ids are never recorded in seen, so every folder with an empty id gets its own
            // row; non-empty ids are kept only the first time.
            if (folder.Id.Length == 0 || seen.Add(folder.Id))
                rows.Add(new ExplorerRootRow(folder, false, null));
        }
        // Shared folders go after own roots, so an id present in both lists shows only as an own
        // root, never with a shared label.
        foreach (var folder in SortedShared(shared))
        {
            if (folder.Id.Length == 0 || seen.Add(folder.Id))
                rows.Add(new ExplorerRootRow(folder, true, Label(folder)));
        }
        return rows;
    }

    /// <summary>Paylaşma yalnız yönetici erişimiyle ve kütüphane klasörü için.</summary>
    public static bool CanShare(Folder? folder, bool hasAdminAccess) =>
        hasAdminAccess && folder?.IsLibraryFolder == true;

    /// <summary>
    /// A null sequence is treated as empty rather than throwing.
    /// </summary>
    private static IEnumerable<Folder> Sorted(IEnumerable<Folder> folders) =>
        (folders ?? Array.Empty<Folder>()).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Paylaşılan bölümünün sırası: önce kaynak daire, sonra isim.
    /// </summary>
    private static IEnumerable<Folder> SortedShared(IEnumerable<Folder> folders) =>
        (folders ?? Array.Empty<Folder>())
        .OrderBy(f => f.SharedFromDepartmentName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
        .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Explorer kök satırı ve kaynak etiketi. Paylaşılanların etiketi DAİMA dolu.</summary>
public sealed record ExplorerRootRow(Folder Folder, bool IsFromOtherDepartment, string? SectionLabel);
