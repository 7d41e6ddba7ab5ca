using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core;
using VelteLin.Core.Models;
using VelteLin.UI.Services;
using System.IO;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Deletes the local copy only when it was created as a temporary file for this attachment.
/// </summary>
public sealed class PendingChatAttachmentViewModel
{
    private bool _ownsTempFile;

    public PendingChatAttachmentViewModel(string fileName, string localPath, bool ownsTempFile)
    {
        Id = Guid.NewGuid().ToString("N");
        FileName = fileName;
        LocalPath = localPath;
        _ownsTempFile = ownsTempFile;
    }

    public string Id { get; }

    public string FileName { get; }

    public string LocalPath { get; }

    public void Cleanup()
    {
        if (!_ownsTempFile)
        {
            return;
        }

        // Delete failures are swallowed, and the flag is still cleared, so a failed delete is not
        // retried.
        try
        {
            if (File.Exists(LocalPath))
            {
                File.Delete(LocalPath);
            }
        }
        catch
        {
        }

        // Clearing the flag makes later calls no-ops, so repeated cleanup never deletes a file at
        // this path again.
        _ownsTempFile = false;
    }
}

public partial class StickerItemViewModel : ObservableObject
{
    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private bool _hasThumbnail;

    public StickerItemViewModel(ChatSticker sticker)
    {
        Id = sticker.Id;
        FileId = sticker.FileId;
        Name = sticker.Name;
    }

    public string Id { get; }

    public string FileId { get; }

    public string Name { get; }

    public void SetThumbnail(Bitmap bitmap)
    {
        // The previous bitmap is disposed before being replaced; callers must not keep using it
        // after passing a new one.
        Thumbnail?.Dispose();
        Thumbnail = bitmap;
        HasThumbnail = true;
    }
}

/// <summary>A channel row of the chat sidebar.</summary>
public partial class ChannelListItemViewModel(Channel channel, int unreadCount, bool isMuted, bool isFavorite) : ObservableObject
{
    public Channel Channel { get; } = channel;

    public string Name => Channel.Name;

    public string Icon => string.IsNullOrWhiteSpace(Channel.Icon) ? "#" : Channel.Icon!;

    [ObservableProperty] private int _unreadCount = unreadCount;
    [ObservableProperty] private bool _isMuted = isMuted;
    [ObservableProperty] private bool _isFavorite = isFavorite;
    [ObservableProperty] private bool _isSelected;

    /// <summary>Channel fields are plain properties, so an edit redraws the name and icon here.</summary>
    public void RefreshDisplay()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Icon));
    }
}

/// <summary>A direct-message partner row of the chat sidebar.</summary>
public partial class DmPartnerItemViewModel(string userId, string displayName, int unreadCount, bool isMuted, bool isFavorite, string? avatarPath) : ObservableObject
{
    public string UserId { get; } = userId;
    public string DisplayName { get; } = displayName;
    public string? AvatarPath { get; } = avatarPath;
    public string Initial => DisplayName.Length > 0 ? DisplayName[..1].ToUpperInvariant() : "?";

    [ObservableProperty] private int _unreadCount = unreadCount;
    [ObservableProperty] private bool _isMuted = isMuted;
    [ObservableProperty] private bool _isFavorite = isFavorite;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private Bitmap? _avatarImage;

    public void SetAvatarImage(Bitmap bitmap)
    {
        AvatarImage?.Dispose();
        AvatarImage = bitmap;
    }

    public void DisposeAvatar()
    {
        AvatarImage?.Dispose();
        AvatarImage = null;
    }
}

/// <summary>An episode (project) chat row; the channel id is known once the project has a chat.</summary>
public partial class EpisodeChatItemViewModel(Project project, string? channelId, int unreadCount) : ObservableObject
{
    public Project Project { get; } = project;

    public string DisplayName => $"{Project.Name} · S{Project.SeasonNumber:00} B{Project.EpisodeNumber:00}";

    [ObservableProperty] private string? _channelId = channelId;
    [ObservableProperty] private int _unreadCount = unreadCount;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private Bitmap? _avatar;

    /// <summary>Loads the project's cover thumbnail; a project without one keeps no avatar.</summary>
    public async void LoadAvatarAsync(AppServices services)
    {
        if (string.IsNullOrWhiteSpace(Project.CoverFileId)) return;
        try
        {
            var bitmap = await MediaThumbnailLoader.LoadBitmapAsync(services, Project.CoverFileId);
            await Dispatcher.UIThread.InvokeAsync(() => Avatar = bitmap);
        }
        catch
        {
        }
    }

    public void DisposeAvatar()
    {
        Avatar?.Dispose();
        Avatar = null;
    }
}

/// <summary>A channel folder of the sidebar with its channels; the folder without an id holds the rest.</summary>
public sealed class ChannelFolderGroupViewModel(string? folderId, string name)
{
    public string? FolderId { get; } = folderId;
    public string Name { get; } = name;
    public ObservableCollection<ChannelListItemViewModel> Channels { get; } = [];
}

/// <summary>A file shared in the open conversation (the Files tab).</summary>
public sealed class ChatSharedFileItemViewModel(AppFile file)
{
    public string FileId => file.Id;
    public string Name => file.Name;
}

/// <summary>The command parameter of a reaction button: the message and the emoji to toggle.</summary>
public sealed record ReactionToggleArgs(MessageItemViewModel Message, string Emoji);
