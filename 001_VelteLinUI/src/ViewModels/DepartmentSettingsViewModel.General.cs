/*
 * Backs the department settings screen: folder write roles and archive mappings, general details
 * and logo, feature switches, the member roster, and naming stages and rules. Each loader fetches
 * from the API client and rebuilds observable collections, then raises change notifications for
 * the flags derived from them. Each save command wraps its API call in RunAsync with a status
 * message, and afterwards either reloads the affected section or writes the server's reply back
 * into Department and calls NotifyShellAsync. Member toggles live in _directory, and
 * RebuildMemberLists filters them into Members and MemberCandidates. Logo previews are downloaded,
 * decoded and swapped on the UI thread, and the replaced bitmap is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.Core.Services;
using VelteLin.UI.Services;

namespace VelteLin.UI.ViewModels;

public sealed partial class DepartmentSettingsViewModel : ViewModelBase
{
    [RelayCommand]
    private Task RefreshFolderLayoutAsync() =>
        RunFolderAsync(LoadFolderLayoutAsync, "Klasör düzeni yenilendi.");

    /// <summary>
    /// The role, write-role, mapping, folder and section lists are all fetched before any collection
    /// is cleared, so a failed fetch leaves the previous rows on screen.
    /// </summary>
    private async Task LoadFolderRulesAsync()
    {
        var roles = await _services.ApiClient.ListRolesAsync(DepartmentId);
        var writeRoles = await _services.ApiClient.ListFolderWriteRolesAsync(DepartmentId);
        var mappings = await _services.ApiClient.ListArchiveMappingsAsync(DepartmentId);
        // The folder tree feeds ArchiveFolderOptions and the write-role titles, while the project
        // sections only supply labels for the archive mapping rows.
        var tree = await _services.ApiClient.GetDefaultFolderTemplateAsync(DepartmentId);
        var sections = await _services.ApiClient.GetDefaultProjectTemplateAsync(DepartmentId);

        // The options must be rebuilt before the rows, because each ArchiveMappingRow is built
        // against this collection and each write-role row takes its folder's path from it. The null
        // entry at the top is the choice for "no mapping".
        ArchiveFolderOptions.Clear();
        ArchiveFolderOptions.Add(new FolderNodeOption(null, "— eşleme yok —"));
        // An empty prefix keeps top-level folder names bare, with no leading " / ".
        CollectOptions(tree, string.Empty);

        WriteRoleRows.Clear();
        foreach (var item in writeRoles)
        {
            // If a write rule points at a node that is no longer in the template, the title falls
            // back to the raw NodeId.
            WriteRoleRows.Add(new FolderWriteRoleRow(item, roles)
            {
                Title = ArchiveFolderOptions.FirstOrDefault(o => o.Id == item.NodeId)?.Path ?? item.NodeId,
            });
        }

        // The flag is computed from the collection, so it is raised by hand after the rebuild for
        // bindings to re-read it.
        OnPropertyChanged(nameof(HasWriteRoleRows));

        ArchiveRows.Clear();
        foreach (var item in mappings)
        {
            // A mapping whose section is gone from the project template is labelled with its raw
            // SectionId.
            ArchiveRows.Add(new ArchiveMappingRow(item, ArchiveFolderOptions)
            {
                Label = sections.FirstOrDefault(x => x.Id == item.SectionId)?.Name ?? item.SectionId,
            });
        }

        OnPropertyChanged(nameof(HasArchiveRows));
    }

    /// <summary>
    /// Flattens the tree depth-first, ordered by SortOrder at each level, and adds a parent before
    /// its children. Each label carries its full ancestry: a root "A" with child "B" yields the
    /// options "A", then "A / B".
    /// </summary>
    private void CollectOptions(IEnumerable<AdminDefaultFolderTemplateNode> nodes, string prefix)
    {
        foreach (var node in nodes.OrderBy(n => n.SortOrder))
        {
            var label = string.IsNullOrEmpty(prefix) ? node.Name : prefix + " / " + node.Name;
            ArchiveFolderOptions.Add(new FolderNodeOption(node.Id, label));
            CollectOptions(node.Children, label);
        }
    }

    [RelayCommand]
    private Task SaveWriteRolesAsync() =>
        RunAsync(async () =>
        {
            // Sends one item per row in WriteRoleRows whatever its selection. Unlike archive
            // mappings, the rows are not reloaded afterwards.
            await _services.ApiClient.UpdateFolderWriteRolesAsync(
                new AdminFolderWriteRolesUpdateRequest
                {
                    Items = WriteRoleRows
                        .Select(
                            row => new AdminFolderWriteRoleItem
                            {
                                NodeId = row.NodeId,
                                RoleIds = row.SelectedRoleIds().ToList(),
                            })
                        .ToList(),
                },
                DepartmentId);
        }, "Yazma kuralları kaydedildi.");

    [RelayCommand]
    private Task SaveArchiveMappingsAsync() =>
        RunAsync(async () =>
        {
            // FolderNodeId is null when the row has the "no mapping" option selected (its Id is
            // null) or nothing selected.
            await _services.ApiClient.UpdateArchiveMappingsAsync(
                new AdminArchiveMappingsUpdateRequest
                {
                    Mappings = ArchiveRows
                        .Select(
                            row => new AdminArchiveMappingItem
                            {
                                SectionId = row.SectionId,
                                FolderNodeId = row.SelectedFolder?.Id,
                            })
                        .ToList(),
                },
                DepartmentId);
            // The reload replaces the rows with the server's view and rebuilds the folder options
            // and labels.
            await LoadFolderRulesAsync();
        }, "Arşiv eşlemeleri kaydedildi.");

    [RelayCommand]
    private Task RefreshFolderRulesAsync() =>
        RunAsync(LoadFolderRulesAsync, "Klasör kuralları yenilendi.");

    public IReadOnlyList<string> ColorKeys => SectionColorPalette.ColorKeys;

    public bool HasLogoPreview => LogoPreview is not null;

    /// <summary>
    /// Counts across the whole _directory, not the filtered Members list, so typing in the filter
    /// never changes the count.
    /// </summary>
    public int MemberCount => _directory.Count(m => m.IsMember);

    public string MemberCountLabel => $"Departmanda {MemberCount} kişi";

    public bool ShowEmptyRosterNotice => MemberCount == 0;

    public bool HasCandidates => MemberCandidates.Count > 0;

    public IBrush ColorPreviewBrush => SectionColorPalette.Resolve(SelectedColor).Chip;

    [RelayCommand]
    private void AddMember(DepartmentMemberToggle? member) => SetMembership(member, isMember: true);

    [RelayCommand]
    private void RemoveMember(DepartmentMemberToggle? member) => SetMembership(member, isMember: false);

    /// <summary>
    /// Returns early on null or when the member is already in the requested state, which avoids a
    /// needless rebuild. Removing a member also clears IsLead, so a lead flag never outlives
    /// membership.
    /// </summary>
    private void SetMembership(DepartmentMemberToggle? member, bool isMember)
    {
        if (member is null || member.IsMember == isMember)
        {
            return;
        }

        member.IsMember = isMember;
        if (!isMember)
        {
            member.IsLead = false;
        }

        RebuildMemberLists();
    }

    private void RebuildMemberLists()
    {
        // A null filter becomes empty, which means unfiltered.
        var filter = MemberFilter?.Trim() ?? string.Empty;

        Members.Clear();
        foreach (var member in _directory.Where(m => m.IsMember && m.Matches(filter)))
        {
            Members.Add(member);
        }

        // Non-members matching the filter become candidates. With no filter only the first
        // UnfilteredCandidateLimit are shown; with any filter text all matches are shown.
        var hidden = _directory.Where(m => !m.IsMember && m.Matches(filter)).ToList();
        var visible = filter.Length == 0 ? hidden.Take(UnfilteredCandidateLimit).ToList() : hidden;

        MemberCandidates.Clear();
        foreach (var member in visible)
        {
            MemberCandidates.Add(member);
        }

        // This can only be true when unfiltered. For example, with a limit of 20 and 35
        // non-members, 20 are shown and the flag is set.
        HasHiddenCandidates = visible.Count < hidden.Count;

        // These four properties are derived from _directory and the collections, so they are
        // re-announced after every rebuild.
        OnPropertyChanged(nameof(MemberCount));
        OnPropertyChanged(nameof(MemberCountLabel));
        OnPropertyChanged(nameof(ShowEmptyRosterNotice));
        OnPropertyChanged(nameof(HasCandidates));
    }

    [RelayCommand]
    private Task SaveGeneralAsync() =>
        RunAsync(async () =>
        {
            var row = Department;
            var model = await _services.ApiClient
                .AdminUpdateDepartmentAsync(
                    row.Id,
                    new UpdateDepartmentRequest
                    {
                        Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
                        Description = Description?.Trim() ?? string.Empty,
                        Color = SelectedColor,
                    });
            // The server's reply is copied into the shared Department row, not the local edits, so
            // the row matches what was stored.
            row.Name = model.Name;
            row.Description = model.Description;
            row.Color = model.Color;

            // Title is re-announced because the department name may have changed.
            OnPropertyChanged(nameof(Title));
            await NotifyShellAsync();
        }, "Departman bilgileri kaydedildi.");

    internal Task RefreshLogoPreviewAsync() => LoadLogoPreviewAsync();

    [RelayCommand]
    private async Task UploadLogoAsync()
    {
        // Does nothing without a department or while another operation is running.
        if (Department is null || IsBusy)
        {
            return;
        }

        var picked = await _services.FilePicker.OpenFilesAsync(
                new FileOpenPickRequest
                {
                    Title = "Departman logosu",
                    AllowMultiple = false,
                    FileTypes = new[]
                    {
                        new FilePickTypeFilter
                        {
                            Name = "Images",
                            Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.gif" },
                        },
                    },
                });
        // An empty result means the picker was dismissed, and nothing is uploaded.
        if (picked.Count == 0)
        {
            return;
        }

        var first = picked[0];
        // Declared outside the RunAsync lambda so the cleanup below can see whether a temp copy
        // was made.
        string? tempPath = null;

        await RunAsync(async () =>
        {
            var path = await ResolveUploadPathAsync(first);
            if (path is null)
            {
                throw new InvalidOperationException("Seçilen görsel okunamadı.");
            }

            // The path differs from LocalPath only when ResolveUploadPathAsync wrote a temp copy.
            // Only that copy is marked for deletion, so the user's own file is never deleted.
            if (!string.Equals(path, first.LocalPath, StringComparison.Ordinal))
            {
                tempPath = path;
            }

            var updated = await _services.ApiClient
                .AdminUploadDepartmentLogoAsync(Department.Id, path);
            // Only LogoUrl is taken from the reply, and the preview and shell are refreshed from
            // it.
            Department.LogoUrl = updated.LogoUrl;
            await LoadLogoPreviewAsync();
            await NotifyShellAsync();
        }, "Departman logosu güncellendi.");

        // Deletion runs after the upload attempt, and any error while deleting the temp copy is
        // swallowed.
        if (tempPath is not null)
        {
            try
            {
                File.Delete(tempPath);
            }
            catch
            {
                // ignore temp cleanup issues
            }
        }
    }

    [RelayCommand]
    private Task RemoveLogoAsync() =>
        RunAsync(async () =>
        {
            var current = Department;
            var updated = await _services.ApiClient
                .AdminDeleteDepartmentLogoAsync(current.Id);
            current.LogoUrl = updated.LogoUrl;
            await LoadLogoPreviewAsync();
            await NotifyShellAsync();
        }, "Departman logosu kaldırıldı.");

    /// <summary>
    /// With no logo URL the preview is cleared. Otherwise the image is downloaded with a fresh
    /// HttpClient that has a 10-second timeout and decoded on the UI thread. Any download or decode
    /// failure clears the preview instead of propagating.
    /// </summary>
    private async Task LoadLogoPreviewAsync()
    {
        var url = ResolvePublicUrl(Department?.LogoUrl);
        if (url is null)
        {
            await SetLogoPreviewAsync(null);
            return;
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var bytes = await http.GetByteArrayAsync(url);
            var bitmap = await Dispatcher.UIThread.InvokeAsync(() =>
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            });
            await SetLogoPreviewAsync(bitmap);
        }
        catch
        {
            await SetLogoPreviewAsync(null);
        }
    }

    /// <summary>
    /// The swap runs on the UI thread. The old bitmap is disposed only when it is a different
    /// instance, so setting the same bitmap again never disposes the image on screen.
    /// </summary>
    private async Task SetLogoPreviewAsync(Bitmap? bitmap)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var previous = LogoPreview;
            LogoPreview = bitmap;
            if (!ReferenceEquals(previous, bitmap))
            {
                previous?.Dispose();
            }
        });
    }

    /// <summary>
    /// Absolute http or https URLs pass through unchanged, and blank input yields null. A relative
    /// path is joined to BackendBaseUrl with exactly one slash: a base "B/" and path "/media/x.png"
    /// give "B/media/x.png".
    /// </summary>
    private string? ResolvePublicUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return path;
        }

        return _services.AppSettings.BackendBaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    /// <summary>
    /// A picked file with an existing local path is used directly. Otherwise its content is
    /// streamed into a new temp file with a GUID name and the picked file's extension, or ".png"
    /// when it has none. Any failure returns null, which the caller turns into a readable error.
    /// </summary>
    private static async Task<string?> ResolveUploadPathAsync(PickedFile picked)
    {
        if (!string.IsNullOrWhiteSpace(picked.LocalPath) && File.Exists(picked.LocalPath))
        {
            return picked.LocalPath;
        }

        try
        {
            var ext = Path.GetExtension(picked.Name);
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".png";
            }

            var tempPath = Path.Combine(Path.GetTempPath(), $"veltelin-dept-logo-{Guid.NewGuid():N}{ext}");
            await using var source = await picked.OpenReadAsync(CancellationToken.None);
            await using var target = File.Create(tempPath);
            await source.CopyToAsync(target);
            return tempPath;
        }
        catch
        {
            return null;
        }
    }

    private async Task LoadFeaturesAsync()
    {
        var catalog = await _services.ApiClient
            .ListDepartmentFeatureCatalogAsync();
        var stored = Department?.StoredFeatures ?? new List<string>();
        // Stored features win when there are any; otherwise the department's EnabledFeatures are
        // used to seed the toggles.
        var enabled = stored.Count > 0 ? stored : Department?.EnabledFeatures ?? new List<string>();

        // Old rows are unsubscribed before clearing so discarded toggles stop triggering
        // requirement checks.
        foreach (var row in Features)
        {
            row.PropertyChanged -= OnFeatureToggleChanged;
        }

        Features.Clear();
        FeatureGroups.Clear();
        foreach (var group in DepartmentFeatureTree.Build(catalog, enabled))
        {
            FeatureGroups.Add(group);
            foreach (var row in group.Rows)
            {
                row.PropertyChanged += OnFeatureToggleChanged;
                Features.Add(row);
            }
        }
    }

    /// <summary>
    /// Only IsEnabled changes matter. Each one re-applies the requirement rules across every
    /// feature row, not just the one that changed.
    /// </summary>
    private void OnFeatureToggleChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DepartmentFeatureToggle.IsEnabled))
        {
            DepartmentFeatureTree.ApplyRequirements(Features);
        }
    }

    [RelayCommand]
    private Task SaveFeaturesAsync() =>
        RunAsync(async () =>
        {
            var row = Department;
            var updated = await _services.ApiClient
                .AdminSetDepartmentFeaturesAsync(
                    row.Id,
                    new SetDepartmentFeaturesRequest
                    {
                        // Only the non-core extras are sent in the list.
                        EnabledFeatures = Features
                            .Where(f => f.IsEnabled && !f.IsCore)
                            .Select(f => f.Key)
                            .ToList(),
                    });
            row.EnabledFeatures = updated.EnabledFeatures;
            row.StoredFeatures = updated.StoredFeatures;
            // These tabs are dropped from _loadedTabs so they load again on the next visit,
            // because the saved features can change what they show. RefreshTabAvailability then
            // re-evaluates which tabs are offered.
            _loadedTabs.Remove(TabFolders);
            _loadedTabs.Remove(TabDepartmentFolders);
            _loadedTabs.Remove(TabFolderRules);
            _loadedTabs.Remove(TabNaming);
            RefreshTabAvailability();

            await NotifyShellAsync();
        }, "Özellikler kaydedildi.");

    private async Task LoadMembersAsync()
    {
        var roster = await _services.ApiClient
            .AdminListDepartmentMembersAsync(Department.Id);
        // Keys are compared ordinally, and a UserId that appears twice in the roster makes
        // ToDictionary throw.
        var members = roster.ToDictionary(m => m.UserId, StringComparer.Ordinal);

        var users = await _services.ApiClient
            .ListAdminUsersAsync();

        _directory.Clear();
        // Only active users are listed. The display name falls back to the email when blank, and
        // lead status comes from the roster entry.
        foreach (var u in users.Where(u => u.IsActive))
        {
            members.TryGetValue(u.Id, out var member);
            _directory.Add(
                new DepartmentMemberToggle(
                    u.Id,
                    string.IsNullOrWhiteSpace(u.DisplayName) ? u.Email : u.DisplayName,
                    u.Email,
                    member is not null,
                    member?.IsLead == true));
        }

        var listed = _directory.Select(m => m.UserId).ToHashSet(StringComparer.Ordinal);
        // Roster members missing from the active user list are still added as members, so saving
        // the roster does not silently drop them.
        foreach (var m in roster.Where(m => !listed.Contains(m.UserId)))
        {
            _directory.Add(
                new DepartmentMemberToggle(m.UserId, string.IsNullOrWhiteSpace(m.DisplayName) ? m.Email : m.DisplayName, m.Email, true, m.IsLead));
        }

        // Sorted by display name, case-insensitively, in the current culture.
        _directory.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));

        // The filter is reset so the freshly loaded lists start unfiltered.
        MemberFilter = string.Empty;
        RebuildMemberLists();
    }

    [RelayCommand]
    private Task SaveMembersAsync() =>
        RunAsync(async () =>
        {
            // LeadUserIds is always a subset of UserIds, since both lists are taken only from
            // members.
            await _services.ApiClient
                .AdminSetDepartmentMembersAsync(
                    Department.Id,
                    new SetDepartmentMembersRequest
                    {
                        UserIds = _directory.Where(m => m.IsMember).Select(m => m.UserId).ToList(),
                        LeadUserIds = _directory.Where(m => m.IsMember && m.IsLead)
                            .Select(m => m.UserId).ToList(),
                    });

            await NotifyShellAsync();
        }, "Üyeler kaydedildi.");

    public bool HasStages => Stages.Count > 0;

    public bool HasNamingRules => NamingRules.Count > 0;

    public bool HasCheckResult => !string.IsNullOrWhiteSpace(CheckResult);

    /// <summary>
    /// These gates combine IsBusy with the input fields; they are announced elsewhere when those
    /// inputs change.
    /// </summary>
    public bool CanAddStage =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewStageCode) && !string.IsNullOrWhiteSpace(NewStageLabel);

    public bool CanAddRule =>
        !IsBusy && !string.IsNullOrWhiteSpace(NewRuleExtensions) && !string.IsNullOrWhiteSpace(NewRulePattern);

    public bool CanCheck =>
        !IsBusy && !string.IsNullOrWhiteSpace(CheckFileName);

    /// <summary>
    /// Both collections are cleared even when their section is hidden, so a hidden section ends up
    /// empty. Settings and stages are fetched only under ShowNamingStages, and rules and tokens
    /// only under ShowNamingPatterns.
    /// </summary>
    private async Task LoadNamingAsync()
    {
        Stages.Clear();
        if (ShowNamingStages)
        {
            var settings = await _services.ApiClient.GetNamingSettingsAsync(DepartmentId);
            NamingEnforced = settings.Enforced;
            EpisodeCodePrefix = settings.EpisodeCodePrefix;

            var stages = await _services.ApiClient.ListNamingStagesAsync(DepartmentId);
            foreach (var stage in stages)
            {
                Stages.Add(stage);
            }
        }

        OnPropertyChanged(nameof(HasStages));

        NamingRules.Clear();
        NamingTokens.Clear();
        if (ShowNamingPatterns)
        {
            var rules = await _services.ApiClient.ListNamingRulesAsync(DepartmentId);
            foreach (var rule in rules.Rules)
            {
                NamingRules.Add(new NamingRuleRow(rule));
            }

            foreach (var token in rules.Tokens)
            {
                NamingTokens.Add(token);
            }
        }

        OnPropertyChanged(nameof(HasNamingRules));
    }

    [RelayCommand]
    private Task SaveNamingSettingsAsync() =>
        RunAsync(async () =>
        {
            // A blank prefix is sent as null, otherwise it is trimmed and upper-cased invariantly.
            // The values the server returns then replace the local ones.
            var settings = await _services.ApiClient.UpdateNamingSettingsAsync(
                new NamingSettingsUpdateRequest
                {
                    Enforced = NamingEnforced,
                    EpisodeCodePrefix = string.IsNullOrWhiteSpace(EpisodeCodePrefix)
                        ? null
                        : EpisodeCodePrefix.Trim().ToUpperInvariant(),
                },
                DepartmentId);
            NamingEnforced = settings.Enforced;
            EpisodeCodePrefix = settings.EpisodeCodePrefix;
        }, "İsimlendirme ayarları kaydedildi.");

    [RelayCommand]
    private Task AddStageAsync() =>
        RunAsync(async () =>
        {
            await _services.ApiClient
                .CreateNamingStageAsync(
                    new NamingStageCreateRequest
                    {
                        DepartmentId = DepartmentId,
                        Code = NewStageCode.Trim().ToUpperInvariant(),
                        Label = NewStageLabel.Trim(),
                        IsPlanLevel = NewStageIsPlanLevel,
                    });
            NewStageCode = string.Empty;
            NewStageLabel = string.Empty;
            NewStageIsPlanLevel = false;
            await LoadNamingAsync();
        }, "Aşama eklendi.");

    [RelayCommand]
    private Task ToggleStageAsync(NamingStage? stage) =>
        RunAsync(async () =>
        {
            // A null parameter is handled inside the RunAsync lambda, so it still goes through
            // RunAsync with the status message.
            if (stage is null)
            {
                return;
            }

            // The new state is the opposite of the snapshot's IsEnabled. The list is then
            // reloaded, so the shown stage reflects the server.
            await _services.ApiClient.UpdateNamingStageAsync(
                    stage.Id,
                    new NamingStageUpdateRequest { IsEnabled = !stage.IsEnabled });
            await LoadNamingAsync();
        }, "Aşama güncellendi.");

    [RelayCommand]
    private Task DeleteStageAsync(NamingStage? stage) =>
        RunAsync(async () =>
        {
            if (stage is null)
            {
                return;
            }

            await _services.ApiClient.DeleteNamingStageAsync(stage.Id);
            await LoadNamingAsync();
        }, "Aşama silindi.");

    [RelayCommand]
    private Task AddNamingRuleAsync() =>
        RunAsync(async () =>
        {
            await _services.ApiClient
                .CreateNamingRuleAsync(
                    new CreateNamingRuleRequest
                    {
                        DepartmentId = DepartmentId,
                        Extensions = NewRuleExtensions.Trim(),
                        Pattern = NewRulePattern.Trim(),
                        Description = string.IsNullOrWhiteSpace(NewRuleDescription)
                            ? null
                            : NewRuleDescription.Trim(),
                    });
            // The inputs are reset only after a successful create; a failed call leaves the typed
            // rule in place.
            NewRuleExtensions = string.Empty;
            NewRulePattern = string.Empty;
            NewRuleDescription = string.Empty;
            await LoadNamingAsync();
        }, "Kural eklendi.");

    [RelayCommand]
    private Task ToggleNamingRuleAsync(NamingRuleRow? row) =>
        RunAsync(async () =>
        {
            if (row is null)
            {
                return;
            }

            // Flips the row's current IsEnabled, then reloads the naming lists.
            await _services.ApiClient.UpdateNamingRuleAsync(
                    row.Id,
                    new UpdateNamingRuleRequest { IsEnabled = !row.IsEnabled });
            await LoadNamingAsync();
        }, "Kural güncellendi.");

    [RelayCommand]
    private Task DeleteNamingRuleAsync(NamingRuleRow? row) =>
        RunAsync(async () =>
        {
            if (row is null)
            {
                return;
            }

            await _services.ApiClient.DeleteNamingRuleAsync(row.Id);
            await LoadNamingAsync();
        }, "Kural silindi.");

    [RelayCommand]
    private Task CheckNameAsync() =>
        RunAsync(async () =>
        {
            // An empty status message goes with this call; the outcome is reported through
            // CheckPassed and CheckResult instead. A valid name shows its stage and version, and
            // an invalid one shows the reason plus an expected example.
            var result = await _services.ApiClient
                .CheckNamingAsync(
                    new NamingCheckRequest
                    {
                        DepartmentId = DepartmentId,
                        FileName = CheckFileName.Trim(),
                    });
            CheckPassed = result.IsValid;
            CheckResult = result.IsValid
                ? $"Geçerli — aşama {result.Stage}, sürüm {result.Version}"
                : $"{result.Reason}. Beklenen: {result.ExpectedExample}";
        }, string.Empty);

    [RelayCommand]
    private Task RefreshNamingAsync() => RunAsync(LoadNamingAsync, "İsimlendirme ayarları yenilendi.");

    public bool HasNavLabels => NavLabels.Count > 0;
}
