/*
 * Lets a set of dates be attached to an element and inherited down the visual tree, and a
 * converter shows a mark only for days in that set.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CaltaRio.App;

public static class CalendarMarks
{
  /// <summary>
  /// Inherits means a set placed on a calendar reaches the day elements inside it.
  /// </summary>
  public static readonly DependencyProperty DaysProperty = DependencyProperty.RegisterAttached(
      "Days",
      typeof(IReadOnlySet<DateTime>),
      typeof(CalendarMarks),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

  public static IReadOnlySet<DateTime>? GetDays(DependencyObject element) =>
      (IReadOnlySet<DateTime>?)element.GetValue(DaysProperty);
  public static void SetDays(DependencyObject element, IReadOnlySet<DateTime>? value) =>
      element.SetValue(DaysProperty, value);
}

public sealed class MarkedDayVisibility : IMultiValueConverter
{
  public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
  {
    // Time of day is dropped, so 14:30 on a given date matches a midnight entry for that date. A
    // missing value, a wrong type or an unset Days gives Collapsed.
    if (values is { Length: >= 2 } && values[0] is DateTime date
        && values[1] is IReadOnlySet<DateTime> days && days.Contains(date.Date))
      return Visibility.Visible;

    return Visibility.Collapsed;
  }

  /// <summary>
  /// The conversion is one-way only.
  /// </summary>
  public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
      throw new NotSupportedException();
}
