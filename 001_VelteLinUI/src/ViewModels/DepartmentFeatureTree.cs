/*
 * Builds the grouped toggle list for a department's features from a feature catalog and the set of
 * enabled keys. Features are grouped under their parent key, or their module key if they have no
 * parent. Groups are ordered with core and projects first, then by display label. In each group,
 * the feature whose key names the group comes first, and the others follow sorted. Once every
 * group is built, ApplyRequirements marks rows whose requirements are not met as unavailable; it
 * is public, so it can be rerun on the same rows later.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels;

public static class DepartmentFeatureTree
{
    /// <summary>
    /// Keys missing here are shown as the raw key by ModuleLabel.
    /// </summary>
    private static readonly Dictionary<string, string> ModuleLabels = new(StringComparer.Ordinal)
    {
        ["core"]       = "Çekirdek",
        ["projects"]   = "Proje Yönetimi",
        ["chat"]       = "Sohbet",
        ["files"]      = "Dosyalar",
        ["calendar"]   = "Takvim",
        ["animation"]  = "Animasyon",
        ["stops"]      = "Duraklar",
        ["production_overview"] = "Üretim Genel Bakışı",
    };

    // ilk ikiden sonraki gruplar etiketlerine göre alfabetik sıralanır.
    private static readonly string[] LeadingGroups = ["core", "projects"];

    public static string ModuleLabel(string moduleKey)
        => ModuleLabels.TryGetValue(moduleKey, out var label) ? label : moduleKey;

    public static IReadOnlyList<DepartmentFeatureGroup> Build(IEnumerable<DepartmentFeatureDef> catalog,
        IEnumerable<string> enabledKeys)
    {
        var enabled = enabledKeys.ToHashSet(StringComparer.Ordinal);
        var groups = new List<DepartmentFeatureGroup>();

        // A parent key may name a feature rather than a module, so a group key is not always a
        // module key.
        var byParent = catalog.GroupBy(f => string.IsNullOrWhiteSpace(f.ParentKey) ? f.ModuleKey : f.ParentKey,
            StringComparer.Ordinal);
        // GroupRank gives core 0, projects 1 and every other key 2; ties sort by label in the
        // current culture.
        foreach (var grouping in byParent.OrderBy(GroupRank).ThenBy(g => ModuleLabel(g.Key), StringComparer.CurrentCulture))
        {
            var group = new DepartmentFeatureGroup(grouping.Key, ModuleLabel(grouping.Key));
            var definitions = grouping.ToList();
            // The root is the definition whose own key equals the group key; without one, every
            // row in the group sits at depth 0.
            var root = definitions.FirstOrDefault(f => string.Equals(f.Key, grouping.Key, StringComparison.Ordinal));
            if (root is not null)
                group.Rows.Add(Row(root, group, enabled, depth: 0));
            // Children sort by label, with the key as an ordinal tiebreak for equal labels.
            var kids = definitions.Where(f => f != root).OrderBy(f => f.Label, StringComparer.CurrentCulture)
                .ThenBy(f => f.Key, StringComparer.Ordinal);
            foreach (var kid in kids)
                group.Rows.Add(Row(kid, group, enabled, depth: root is null ? 0 : 1));
            groups.Add(group);
        }

        // Requirements can point into other groups, so they are resolved over all rows together.
        ApplyRequirements(groups.SelectMany(g => g.Rows).ToList());
        return groups;
    }

    private static DepartmentFeatureToggle Row(DepartmentFeatureDef definition, DepartmentFeatureGroup group,
        HashSet<string> enabled, int depth)
    {
        // Marks features placed under another module's group; a "chat" feature under "projects"
        // gets "Sohbet modülü".
        var cross = string.Equals(definition.ModuleKey, group.ModuleKey, StringComparison.Ordinal)
            ? string.Empty : ModuleLabel(definition.ModuleKey) + " modülü";
        return new DepartmentFeatureToggle(definition, enabled.Contains(definition.Key), depth, cross);
    }

    /// <summary>
    /// Etkin kalan özelliğin her gereksinimi de etkin olmak zorunda — değilse o da etkin kümeden
    /// düşer ve kendisine bağlı başka özellikler varsa onlar da düşer, küme değişmeyene dek.
    /// Ardından her satırın kullanılabilirliği bu kümeye göre belirlenir.
    /// </summary>
    public static void ApplyRequirements(IReadOnlyList<DepartmentFeatureToggle> rows)
    {
        // The active set starts from each row's IsEnabled, and this method never changes IsEnabled
        // itself, only IsAvailable.
        var active = rows.Where(r => r.IsEnabled).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        bool changed;
        // One pass is not enough: if C requires B, B requires A, and A is off, a pass checking C
        // before B drops only B. The next pass drops C. The loop ends because the set only
        // shrinks.
        do
        {
            changed = false;
            foreach (var row in rows)
            {
                // A required key that no row has is never active, so any row requiring it drops
                // out.
                if (active.Contains(row.Key) && !row.Requires.All(active.Contains))
                {
                    active.Remove(row.Key);
                    changed = true;
                }
            }
        } while (changed);

        // A row's availability depends only on its requirements being in the final active set, not
        // on whether the row is enabled.
        foreach (var row in rows)
            row.IsAvailable = row.Requires.All(active.Contains);
    }

    private static int GroupRank(IGrouping<string, DepartmentFeatureDef> grouping)
    {
        // Unlisted keys all get the same rank, LeadingGroups.Length, so they sort after core and
        // projects.
        var rank = System.Array.IndexOf(LeadingGroups, grouping.Key);
        return rank >= 0 ? rank : LeadingGroups.Length;
    }
}
