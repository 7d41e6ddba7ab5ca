/*
 * Groups calendar event items under one day, with the day label formatted once at construction and
 * never updated.
 */
using System;
using System.Collections.ObjectModel;

namespace VelteLin.UI.ViewModels.Pages;

public sealed class CalendarDayGroupViewModel
{
    public CalendarDayGroupViewModel(DateTime day)
    {
        Day = day;
        DayLabel = day.ToString("dddd, MMM d");
    }

    public DateTime Day { get; }
    public string DayLabel { get; }
    public ObservableCollection<CalendarEventItemViewModel> Events { get; } = new();
}
