/*
 * Defines the fixed progress statuses as key, label and two colors. Each factory picks the dark or
 * light pair by its flag. A section header view model turns three colors into opaque brushes and
 * shortens long labels for compact display.
 */
using Avalonia.Media;
using VelteLin.Core.Models;

namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// İlerleme matrisindeki status hücreleri için key/etiket/renk dörtlüsü;
/// açık ve koyu tema için ayrı renkler döner.
/// </summary>
public readonly record struct ProgressStatusInfo(
    string Key,
    string Label,
    Color Background,
    Color Foreground)
{
    /// <summary>
    /// Both completed factories share the label "Tamamlandı" and differ only in key and colors.
    /// ProgressCellViewModel.IsCompleted accepts either key.
    /// </summary>
    public static ProgressStatusInfo CompletedPending(bool dark) => dark
        ? new ProgressStatusInfo("completed_pending", "Tamamlandı", Color.Parse("#14532D"), Color.Parse("#86EFAC"))
        : new ProgressStatusInfo("completed_pending", "Tamamlandı", Color.Parse("#95e39b"), Color.Parse("#165b24"));

    public static ProgressStatusInfo CompletedApproved(bool dark) => dark
        ? new ProgressStatusInfo("completed_approved", "Tamamlandı", Color.Parse("#166534"), Color.Parse("#BBF7D0"))
        : new ProgressStatusInfo("completed_approved", "Tamamlandı", Color.Parse("#5abf66"), Colors.White);

    public static ProgressStatusInfo InProgress(bool dark) => dark
        ? new ProgressStatusInfo("in_progress", "Devam ediyor", Color.Parse("#422006"), Color.Parse("#FDE68A"))
        : new ProgressStatusInfo("in_progress", "Devam ediyor", Color.Parse("#f4e27b"), Color.Parse("#6e5600"));

    public static ProgressStatusInfo NotStarted(bool dark) => dark
        ? new ProgressStatusInfo("not_started", "Başlanmadı", Color.Parse("#7F1D1D"), Color.Parse("#FECACA"))
        : new ProgressStatusInfo("not_started", "Başlanmadı", Color.Parse("#ef5350"), Colors.White);

    /// <summary>
    /// "not_required" matches none of the cell's IsCompleted, IsInProgress or IsNotStarted checks.
    /// Such a cell therefore falls to the unchecked status icon.
    /// </summary>
    public static ProgressStatusInfo NotRequired(bool dark) => dark
        ? new ProgressStatusInfo("not_required", "Gerek Yok", Color.Parse("#243554"), Color.Parse("#94A3B8"))
        : new ProgressStatusInfo("not_required", "Gerek Yok", Color.Parse("#d1d5db"), Color.Parse("#4b5563"));
}

/// <summary>
/// İlerleme matrisinde bir bölüm sütununun başlığı ve renkleri.
/// </summary>
public sealed class ProgressSectionHeaderViewModel
{
    public ProgressSectionHeaderViewModel(string key, string label,
                                          Color header, Color body, Color text)
    {
        Key           = key;
        Label         = label;
        // Labels up to 8 characters are kept whole. Longer ones are cut to 8 plus a dot, so
        // "Animasyon" becomes "Animasyo.". A null label throws here.
        CompactLabel  = label.Length <= 8 ? label : label[..8] + ".";
        // The colors are wrapped with opacity 1, so each brush is fully opaque.
        HeaderBrush   = new SolidColorBrush(header, 1);
        BodyBrush     = new SolidColorBrush(body, 1);
        TextBrush     = new SolidColorBrush(text, 1);
    }

    public string Key { get; }
    public string Label { get; }
    public string CompactLabel { get; }
    public IBrush HeaderBrush { get; }
    public IBrush BodyBrush { get; }
    public IBrush TextBrush { get; }
}
