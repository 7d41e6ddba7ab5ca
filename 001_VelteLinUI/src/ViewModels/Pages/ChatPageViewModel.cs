using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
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
