namespace VelteLin.UI.ViewModels.Pages;

/// <summary>
/// Haftalık matris tablosunda bir gün sütununun başlığı.
/// </summary>
public sealed class CalendarMatrixDayHeaderViewModel
{
    public CalendarMatrixDayHeaderViewModel(DateTime date)
    {
        Date  = date;
        // The format puts the short day name and the day number on two lines, and the result
        // follows the current culture.
        Label = date.ToString("ddd\nd");
    }

    public DateTime Date { get; }
    public string Label { get; }
}
