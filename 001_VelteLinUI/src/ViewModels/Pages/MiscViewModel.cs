/*
 * Two read-only item types for page lists: one parses a hex colour once into an opaque brush, the
 * other keeps a picked file with its name and local path.
 */
using Avalonia.Media;
using VelteLin.Core.Services;

namespace VelteLin.UI.ViewModels.Pages;

// ============================================================
// 视图模型对象
// ============================================================

public sealed class PaletteColorItem
{
    public PaletteColorItem(string hex)
    {
        Hex = hex;
        // Color.Parse throws on a string it cannot read, so a bad hex fails the constructor.
        Brush = new SolidColorBrush(Avalonia.Media.Color.Parse(hex), opacity: 1.0);
    }

    public string Hex { get; }
    public IBrush Brush { get; }
}

public sealed class PendingAttachmentItem
{
    public PendingAttachmentItem(PickedFile file)
    {
        File = file;
        // Name and path are read from the file once, here.
        Name = file.Name;
        LocalPath = file.LocalPath;
    }

    public PickedFile File { get; }
    public string Name { get; }
    public string LocalPath { get; }
}
