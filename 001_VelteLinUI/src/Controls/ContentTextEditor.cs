/*
 * Ties the Editor TextBox's undo history to whichever task board view model is the data context.
 * Changing the context, attaching, or a ContentViewerHasText change clears the history after
 * layout, and toolbar buttons run undo, redo and Markdown wrapping on the selection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VelteLin.UI.ViewModels.Pages;
using System.ComponentModel;

namespace VelteLin.UI.Controls;

public partial class ContentTextEditor : UserControl
{
    private TaskBoardViewModel? _model;

    public ContentTextEditor()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => ObserveModel();
        AttachedToVisualTree += (_, _) => ObserveModel();
        DetachedFromVisualTree += (_, _) =>
        {
            if (_model is not null) _model.PropertyChanged -= ModelChanged;
            _model = null;
        };
    }

    private void ObserveModel()
    {
        // Unsubscribing from the old model first keeps repeated calls from attaching the handler
        // twice.
        if (_model is not null) _model.PropertyChanged -= ModelChanged;
        _model = DataContext as TaskBoardViewModel;
        if (_model is not null) _model.PropertyChanged += ModelChanged;
        ResetUndoAfterLoad();
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TaskBoardViewModel.ContentViewerHasText)) ResetUndoAfterLoad();
    }

    private void ResetUndoAfterLoad()
    {
        var model = _model;
        Dispatcher.UIThread.Post(() =>
        {
            // Drops stale posts when the bound model changed before this one ran.
            if (!ReferenceEquals(model, _model)) return;
            var editor = this.FindControl<TextBox>("Editor")!;
            // Turning undo off then back on discards the history, so the loaded text itself can't
            // be undone; undo stays off while there is no text.
            editor.SetCurrentValue(TextBox.IsUndoEnabledProperty, false);
            editor.SetCurrentValue(TextBox.IsUndoEnabledProperty, model?.ContentViewerHasText == true);
        }, DispatcherPriority.Loaded);
    }

    private void Undo(object? sender, RoutedEventArgs e) => this.FindControl<TextBox>("Editor")!.Undo();
    private void Redo(object? sender, RoutedEventArgs e) => this.FindControl<TextBox>("Editor")!.Redo();
    private void Format(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not TaskBoardViewModel m || !m.CanEditContentText || !m.IsMarkdownContent) return;
        var editor = this.FindControl<TextBox>("Editor")!;
        var selected = editor.SelectedText ?? string.Empty;
        // The button's Tag picks the wrap: with "list", the selection "a\nb" becomes "- a\n- b",
        // and an unknown tag writes the selection back unchanged.
        editor.SelectedText = ((sender as Button)?.Tag as string) switch
        {
            "bold" => $"**{selected}**",
            "italic" => $"*{selected}*",
            "list" => $"- {selected.Replace("\n", "\n- ")}",
            _ => selected
        };
        editor.Focus();
    }
}
