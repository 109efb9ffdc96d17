using System.Windows.Controls;

namespace App.Charting;

/// <summary>
/// A date field with a drop-down calendar that always holds a date: clearing the text keeps the
/// last date.
/// </summary>
internal sealed class DatePickerButton : DatePicker
{
    private DateTime date;

    public DatePickerButton(DateTime date)
    {
        this.date = date.Date;
        SelectedDate = this.date;
        SelectedDateChanged += (_, _) =>
        {
            if (SelectedDate is not { } picked)
            {
                SelectedDate = this.date;
                return;
            }
            if (picked.Date == this.date)
            {
                return;
            }
            this.date = picked.Date;
            DateChanged?.Invoke(this.date);
        };
    }

    /// <summary>Raised with the new date when the user or code changes it.</summary>
    public event Action<DateTime>? DateChanged;

    public DateTime Date
    {
        get => date;
        set => SelectedDate = value.Date;
    }
}
