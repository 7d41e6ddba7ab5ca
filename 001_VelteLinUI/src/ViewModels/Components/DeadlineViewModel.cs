/*
 * Parses an optional date string into a day-only value and derives completed, overdue and upcoming
 * flags against a supplied current day, plus Turkish label, status and description text for
 * display. Status checks its cases in order: no date, then completed, then overdue, then upcoming,
 * and otherwise planned.
 */
using System.Globalization;

namespace VelteLin.UI.ViewModels.Components;

/// <summary>Interprets the API's deadline date relative to the given day.</summary>
public sealed class DeadlineViewModel
{
    private readonly bool _completed;
    private readonly DateTime _today;

    public DeadlineViewModel(string? value, bool completed, DateTime today)
    {
        _completed = completed;
        _today = today;
        // Null or unparseable input leaves Date null, so every flag is false and Label and Status
        // fall back to their no-date text.
        Date = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.Date
            : null;
    }

    public DateTime? Date { get; }

    public bool IsCompleted => Date.HasValue && _completed;

    public bool IsOverdue => Date is { } date && !_completed && date < _today.Date;

    /// <summary>
    /// The window is inclusive at both ends: a date three days after today counts as upcoming, and
    /// a date four days after does not.
    /// </summary>
    public bool IsUpcoming => Date is { } date && !_completed && date >= _today.Date && date <= _today.Date.AddDays(3);

    public string Label => Date?.ToString("dd MMM", CultureInfo.CurrentCulture) ?? "Tarih yok";

    public string Status => !Date.HasValue
        ? "Teslim tarihi belirlenmedi"
        : _completed
            ? "Tamamlandı"
            : IsOverdue
                ? "Gecikti"
                : IsUpcoming
                    ? "Teslim yaklaşıyor"
                    : "Planlandı";

    public string Description => Date is { } date ? $"{date:d} · {Status}" : Status;
}
