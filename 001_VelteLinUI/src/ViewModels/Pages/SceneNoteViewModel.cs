/*
 * Wraps a SceneNote for the canvas and exposes its kind, content, colour and progress as bindable
 * values. Apply copies the note's geometry into the base canvas properties. ToRequest builds an
 * outgoing request from the note and the current canvas geometry, rescaling drawing points to the
 * current size.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VelteLin.Core.Models;
namespace VelteLin.UI.ViewModels.Pages;
public partial class SceneNoteViewModel : CanvasItemViewModel
{
    [ObservableProperty]
    private Bitmap? _thumbnail;
    [ObservableProperty] private byte[]? _animationBytes;

    /// <summary>
    /// Reads the bitmap first so both properties are cleared, and bindings drop it, before it is
    /// disposed.
    /// </summary>
    public void ClearImage()
    {
        var bitmap = Thumbnail;
        Thumbnail = null;
        AnimationBytes = null;
        bitmap?.Dispose();
    }

    public SceneNote Note { get; private set; } = new SceneNote();
    public SceneNoteViewModel(SceneNote note) => Apply(note);
    public override string InfoText => $"Oluşturan: {AuthorName}\nSon düzenleyen: {Note.UpdatedByName ?? AuthorName}\nSon düzenleme: {FormatInfoDate(Note.UpdatedAt)}";
    public override string SceneId => Note.Id;
    public override string GroupId => Note.GroupId;
    public override string Role => "note";
    public override SceneAssetState? AssetState => null;
    public string Content => Note.Content;
    public string Color => Note.Color;
    public string AuthorName => Note.AuthorName ?? "Kullanıcı";
    /// <summary>
    /// Kind drives these flags: "pen" and "arrow" count as drawings, which also makes the item
    /// frameless and ink.
    /// </summary>
    public bool IsSticky => Note.Kind == "note";
    public bool IsDrawing => Note.Kind is "pen" or "arrow";
    public bool IsSticker => Note.Kind == "sticker";
    public override bool IsFrameless => IsDrawing || IsSticker;
    public override bool IsInk => IsDrawing;
    public bool IsProgress => Note.Kind == "progress";
    public bool IsLabel => Note.Kind == "label";
    public bool Completed => Note.Completed;
    public int Progress => Note.Progress;
    /// <summary>
    /// With Progress 40 this reads "… · %40 tamamlandı · %60 kaldı".
    /// </summary>
    public string ProgressLabel => $"{Note.Content} · %{Note.Progress} tamamlandı · %{100 - Note.Progress} kaldı";
    /// <summary>
    /// The note-derived properties are computed and raise no change events of their own, so Apply
    /// raises them after replacing Note.
    /// </summary>
    public void Apply(SceneNote note)
    {
        Note = note;
        CanvasX = note.X;
        CanvasY = note.Y;
        CanvasWidth = note.Width;
        CanvasHeight = note.Height;
        ZIndex = note.ZIndex;
        OnPropertyChanged(nameof(InfoText));
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(Completed));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(ProgressLabel));
        OnPropertyChanged(nameof(Content));
        OnPropertyChanged(nameof(Color));
        OnPropertyChanged(nameof(AuthorName));
    }
    /// <summary>
    /// Points scale by the current canvas size over the note's stored size: width 100 stretched to
    /// 200 turns x 10 into 20. Math.Max treats a stored size below 1 as 1, so a zero size never
    /// divides by zero.
    /// </summary>
    public SceneNoteRequest ToRequest() => new()
    {
        MentionedUserIds = Note.MentionedUserIds,
        Kind = Note.Kind,
        Points = Note.Points.Select(p => new[] { p[0] * CanvasWidth / Math.Max(1, Note.Width), p[1] * CanvasHeight / Math.Max(1, Note.Height) }).ToList(),
        StrokeWidth = Note.StrokeWidth,
        Tip = Note.Tip,
        Progress = Note.Progress,
        Completed = Note.Completed,
        Content = Note.Content, Color = Note.Color, X = CanvasX, Y = CanvasY, Width = CanvasWidth, Height = CanvasHeight, ZIndex = ZIndex
    };
}
