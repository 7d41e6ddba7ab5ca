/*
 * Builds, in code instead of markup, the visual tree for one scene board item: a frame whose body
 * panel stacks five alternative presentations (sticky note, drawing, sticker image, progress bar
 * and completion label) plus a resize grip. Each presentation binds its visibility to a flag on
 * the item's data context, so one tree serves every item kind and the data decides what shows.
 * Theme values come through BindResource, which tracks resource changes instead of reading them
 * once. The grip forwards its pointer events to resize handlers on this partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelteLin.UI.Controls;
using VelteLin.UI.Services;
using VelteLin.UI.ViewModels;

namespace VelteLin.UI.Views;

public partial class SceneBoardView : UserControl
{
    /// <summary>
    /// Returns the frame, not the body. None of the bindings name a source, so they all resolve
    /// against whatever DataContext the frame receives where it is placed.
    /// </summary>
    private Control BuildBoardItem()
    {
        var frame = new CanvasItemFrame();
        // A Panel lays its children over the same area, so later children draw above earlier ones;
        // the grip is added last and therefore sits on top of every presentation.
        var body = new Panel();
        frame.Body = body;

        var note = new Border();
        note.Bind(Visual.IsVisibleProperty, new Binding("IsSticky"));
        note.Bind(Border.BackgroundProperty, new Binding("Color"));
        BindResource(note, Border.PaddingProperty, "Canva.NotePadding");
        var noteContent = new Panel();
        note.Child = noteContent;

        var noteText = new TextBlock();
        noteText.Bind(TextBlock.TextProperty, new Binding("Content"));
        noteText.TextWrapping = TextWrapping.Wrap;
        noteText.ClipToBounds = true;
        BindResource(noteText, TextBlock.ForegroundProperty, "Canva.NoteText");
        BindResource(noteText, TextBlock.FontSizeProperty, "Canva.NoteFontSize");
        noteText.TextAlignment = TextAlignment.Center;
        noteText.VerticalAlignment = VerticalAlignment.Center;
        // The 24 bottom margin keeps the centred note text clear of the author caption, which is
        // bottom-aligned in the same panel.
        noteText.Margin = new Thickness(0, 0, 0, 24);
        noteContent.Children.Add(noteText);

        var noteCaption = new TextBlock();
        noteCaption.Bind(TextBlock.TextProperty, new Binding("AuthorName"));
        noteCaption.FontSize = 11;
        noteCaption.Opacity = 0.65;
        BindResource(noteCaption, TextBlock.ForegroundProperty, "Canva.NoteText");
        noteCaption.VerticalAlignment = VerticalAlignment.Bottom;
        // The caption is trimmed with an ellipsis instead of wrapping, so a long author name stays
        // on one line.
        noteCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        noteContent.Children.Add(noteCaption);
        body.Children.Add(note);

        var drawing = new CanvasDrawing();
        // The drawing reads the item's Note property, while the sticky note and the completion
        // title read Content.
        drawing.Bind(CanvasDrawing.DrawingProperty, new Binding("Note"));
        drawing.Bind(Visual.IsVisibleProperty, new Binding("IsDrawing"));
        body.Children.Add(drawing);

        var image = new AnimatedBoardImage();
        image.Bind(AnimatedBoardImage.FallbackProperty, new Binding("Thumbnail"));
        image.Bind(AnimatedBoardImage.AnimationProperty, new Binding("AnimationBytes"));
        image.Stretch = Stretch.Uniform;
        image.Bind(Visual.IsVisibleProperty, new Binding("IsSticker"));
        body.Children.Add(image);

        var progress = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsProgress"));
        var progressLabel = new TextBlock();
        progressLabel.Bind(TextBlock.TextProperty, new Binding("ProgressLabel"));
        progressLabel.TextAlignment = TextAlignment.Center;
        progressLabel.TextWrapping = TextWrapping.Wrap;
        BindResource(progressLabel, TextBlock.ForegroundProperty, "App.TextPrimary");
        progress.Children.Add(progressLabel);
        var progressBar = new ProgressBar();
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        // Progress is read on a 0–100 scale, so a bound value of 25 fills a quarter of the bar.
        progressBar.Minimum = 0;
        progressBar.Maximum = 100;
        progressBar.Height = 38;
        BindResource(progressBar, ProgressBar.ForegroundProperty, "Canva.Complete");
        BindResource(progressBar, ProgressBar.BackgroundProperty, "Canva.Remaining");
        progress.Children.Add(progressBar);
        body.Children.Add(progress);

        var completion = new Border();
        BindResource(completion, Border.BackgroundProperty, "App.SurfaceMuted");
        completion.Bind(Visual.IsVisibleProperty, new Binding("IsLabel"));
        var completionContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        completion.Child = completionContent;
        var checkMark = new TextBlock { Text = "✓" };
        BindResource(checkMark, TextBlock.ForegroundProperty, "Canva.Complete");
        // Only the check mark depends on Completed; the title beside it shows whenever the label
        // itself is visible.
        checkMark.Bind(Visual.IsVisibleProperty, new Binding("Completed"));
        checkMark.FontSize = 26;
        checkMark.FontWeight = FontWeight.Bold;
        completionContent.Children.Add(checkMark);
        var completionTitle = new TextBlock();
        completionTitle.Bind(TextBlock.TextProperty, new Binding("Content"));
        BindResource(completionTitle, TextBlock.ForegroundProperty, "App.TextPrimary");
        completionTitle.FontSize = 22;
        completionTitle.FontWeight = FontWeight.Bold;
        completionContent.Children.Add(completionTitle);
        body.Children.Add(completion);

        var grip = new CanvasResizeGrip();
        grip.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        // Capture loss is subscribed as well as release, because a drag can end without a release
        // event reaching the grip.
        grip.PointerPressed += OnResizeGripPointerPressed;
        grip.PointerMoved += OnResizeGripPointerMoved;
        grip.PointerReleased += OnResizeGripPointerReleased;
        grip.PointerCaptureLost += OnResizeGripPointerCaptureLost;
        body.Children.Add(grip);

        return frame;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from this control through its ancestors and pushes
    /// new values when the resource changes, for example on a theme switch. A one-time lookup would
    /// keep the old value.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
        => control.Bind(property, control.GetResourceObservable(key));
}
