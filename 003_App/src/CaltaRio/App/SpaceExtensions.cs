/*
 * Turns spacing text from XAML into a Thickness. SpaceExtension takes one, two or four strings and
 * resolves each through SpaceParser.ParseSpace. A string that matches one of the StringTable
 * entries after trimming maps to a fixed Space* constant; any other string is read as a number.
 * UiSizes holds fixed layout heights, and RowLength wraps RowHeight as an absolute GridLength.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xaml;
using Localization;
using Support;

namespace CaltaRio.App
{

public static class UiSizes
{
	public const double ControlHeight = 33;
	public const double RowHeight = 26;
	public const double RowControlHeight = 22;
	public const double WheelRowHeight = 36;
	public const double TextLineHeight = 22;
	public const double TitleLineHeight = 30;
	public const double HeadlineLineHeight = 40;

	public const double ScrollThumbLength = 24;

	public static readonly GridLength RowLength = new GridLength(RowHeight);
}
}

namespace Support
{
public static class SpaceParser
{
	public const double SpaceHairline = 1;
	public const double SpaceXs = 2;
	public const double SpaceS = 3;
	public const double SpaceM = 8;
	public const double SpaceL = 12;
	public const double SpaceXl = 14;
	public const double SpaceXxl = 24;

	internal static double ParseSpace(string text)
	{
		// The text is trimmed first so padded XAML arguments still match. Cases are tried in order
		// and the first match wins. Text that matches no entry goes to double.Parse with invariant
		// culture, so "4.5" gives 4.5 under any locale. Non-numeric text throws FormatException,
		// and null text throws on Trim.
		return text.Trim() switch
		{
			var ac when ac == StringTable.aim() => SpaceHairline,
			var ac when ac == StringTable.ain() => SpaceXs,
			var ac when ac == StringTable.aio() => SpaceS,
			var ac when ac == StringTable.Jd() => SpaceM,
			var ac when ac == StringTable.aiO() => SpaceL,
			var ac when ac == StringTable.aiP() => SpaceXl,
			var ac when ac == StringTable.aiN() => SpaceXxl,
			var ac => double.Parse(ac, System.Globalization.CultureInfo.InvariantCulture),
		};
	}
}
}

namespace CaltaRio.App
{

public sealed class SpaceExtension : MarkupExtension
{
	private readonly Thickness _tls;

	public SpaceExtension(string all)
	{
		double size = SpaceParser.ParseSpace(all);
		_tls = new Thickness(size);
	}

	/// <summary>
	/// Example: ("4", "2") gives left 4, top 2, right 4 and bottom 2.
	/// </summary>
	public SpaceExtension(string sideways, string upDown)
	{
		double horizontal = SpaceParser.ParseSpace(sideways);
		double vertical = SpaceParser.ParseSpace(upDown);
		_tls = new Thickness(horizontal, vertical, horizontal, vertical);
	}

	public SpaceExtension(string left, string top, string right, string bottom)
	{
		_tls = new Thickness(SpaceParser.ParseSpace(left), SpaceParser.ParseSpace(top), SpaceParser.ParseSpace(right), SpaceParser.ParseSpace(bottom));
	}

	public override object ProvideValue(System.IServiceProvider sp) => _tls;
}
}
