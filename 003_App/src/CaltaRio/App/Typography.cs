/*
 * Shared font sizes as constants, and dialog and row spacing as read-only Thickness values.
 */
using System.Windows;

namespace CaltaRio.App;

public static class Typography
{
    public const double Title = 20;
    public const double Section = 17;
    public const double Body = 13;
    public const double Note = 11;

    public static readonly Thickness DialogPadding = new Thickness(20, 14, 20, 14);
    public static readonly Thickness UnderTitle = new Thickness(0, 0, 0, 12);
    public static readonly Thickness RowIconRowPadding = new Thickness(8, 1, 8, 1);
}
