/*
 * Drives a dialog that either edits a library folder's access flags and allowed user ids, or
 * shares the folder with other departments. OpenAsync checks admin access and that the folder is a
 * library folder, copies the folder's values into bindable properties, and in sharing mode loads
 * the departments to choose from. SaveAsync acts on the folder id that OpenAsync stored. Sharing
 * mode sends the ticked departments, runs the optional callback and closes the dialog. Permissions
 * mode parses the user id text, sends the update and keeps the dialog open with a status message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelteLin.Core;

namespace VelteLin.UI.ViewModels.Overlays;

public partial class FolderPermissionsOverlayViewModel(AppServices services, Func<Task>? onSharingChanged = null) : ObservableObject
{
    private readonly AppServices _services = services;
    private readonly Func<Task>? _onSharingChanged = onSharingChanged;
    /// <summary>
    /// Set only by OpenAsync once its checks pass, and cleared by Close; while it is null or blank,
    /// SaveAsync does nothing.
    /// </summary>
    private string? _folderId;

    [ObservableProperty] private bool _sharingOnly;
    public string DialogTitle => SharingOnly ? "Departmanlar arasında paylaş" : "Folder permissions";
    public string SaveLabel => SharingOnly ? "Paylaş" : "Save";

    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private string _folderName = string.Empty;
    [ObservableProperty] private bool _isReadOnly;
    [ObservableProperty] private bool _allowShareLinks = true;
    [ObservableProperty] private bool _isHidden;
    [ObservableProperty] private string _allowedUserIdsText = string.Empty;
    public ObservableCollection<ShareDepartmentChoice> Departments { get; } = [];

    public bool CanManagePermissions =>
        MainShellViewModel.HasAdminAccess(_services.AuthService.CurrentUser);

    /// <summary>
    /// DialogTitle and SaveLabel are computed from SharingOnly, so their change notifications are
    /// raised here by hand.
    /// </summary>
    partial void OnSharingOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(DialogTitle));
        OnPropertyChanged(nameof(SaveLabel));
    }

    [RelayCommand]
    private void Close()
    {
        IsVisible = false;
        _folderId = null;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
    }

    public async Task OpenAsync(Core.Models.Folder folder, bool sharingOnly = false)
    {
        // When a check fails, the dialog opens showing only the error, and the folder fields and
        // _folderId keep their previous values.
        if (!CanManagePermissions)
        {
            ErrorMessage = "Admin access required to edit folder permissions.";
            IsVisible = true;
            return;
        }

        if (folder.IsLibraryFolder != true)
        {
            ErrorMessage = "Permissions can only be set on library folders.";
            IsVisible = true;
            return;
        }

        SharingOnly = sharingOnly;
        _folderId = folder.Id;
        FolderName = folder.Name;
        IsReadOnly = folder.IsReadOnly == true;
        // A null AllowShareLinks counts as allowed, while a null IsReadOnly or IsHidden counts as
        // false.
        AllowShareLinks = folder.AllowShareLinks != false;
        IsHidden = folder.IsHidden == true;
        // The ids are joined with commas, which SaveAsync splits on again, so the text
        // round-trips.
        AllowedUserIdsText = string.Join(", ", folder.AllowedUserIds);
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsVisible = true;

        // Cleared in both modes so no choices are left from an earlier open; in permissions mode
        // the list stays empty.
        Departments.Clear();
        if (sharingOnly)
        {
            IsLoading = true;
            try
            {
                // The owning department is the one the folder was shared from, or else the active
                // department, and it is left out of the list.
                string ownerDepartment =
                    folder.SharedFromDepartmentId
                    ?? _services.DepartmentContext.ActiveDepartmentId;
                var all = await _services.ApiClient.AdminListDepartmentsAsync();
                foreach (var d in all.Where(d =>
                             d.IsActive && !string.Equals(d.Id, ownerDepartment, StringComparison.Ordinal)))
                {
                    Departments.Add(new ShareDepartmentChoice
                    {
                        Id = d.Id,
                        Name = d.Name,
                        IsSelected = folder.IsShared
                                     && (folder.SharedDepartmentIds is null
                                         || folder.SharedDepartmentIds.Contains(d.Id))
                    });
                }
            }
            catch (Exception ex)
            {
                // If loading fails, Departments may be empty, and SaveAsync then refuses to share.
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(_folderId)) return;

        IsSaving = true;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        try
        {
            if (SharingOnly)
            {
                // Saving is blocked while departments are still loading or when none are available
                // to choose.
                if (IsLoading || Departments.Count == 0)
                {
                    ErrorMessage = "Paylaşılabilecek departman bulunamadı.";
                    return;
                }

                var selected = Departments
                    .Where(d => d.IsSelected)
                    .Select(d => d.Id)
                    .ToList();
                await _services.ApiClient.UpdateFolderSharingAsync(
                    _folderId,
                    new Core.Models.FolderSharingUpdate
                    {
                        IsShared = selected.Count > 0,
                        SharedDepartmentIds = selected
                    });
                // The callback is awaited before Close; if it throws, the catch shows the error
                // and the dialog stays open.
                if (_onSharingChanged is not null) await _onSharingChanged();
                Close();
                return;
            }

            // For example, the text "a; b,\n a , ,c" splits and trims into a, b, a, c, and
            // Distinct then leaves a, b, c.
            var ids = AllowedUserIdsText
                .Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            await _services.ApiClient.UpdateFolderPermissionsAsync(
                _folderId,
                new Core.Models.FolderPermissionsUpdate
                {
                    IsReadOnly = IsReadOnly,
                    AllowShareLinks = AllowShareLinks,
                    IsHidden = IsHidden,
                    AllowedUserIds = ids
                });
            StatusMessage = "Permissions saved.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This also runs after the early return for an empty department list, so IsSaving
            // never stays true.
            IsSaving = false;
        }
    }
}

public partial class ShareDepartmentChoice : ObservableObject
{
    /// <summary>
    /// Id and Name are fixed when the choice is created in OpenAsync; IsSelected is observable so a
    /// checkbox can bind to it, and SaveAsync reads it.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    [ObservableProperty] private bool _isSelected;
}
