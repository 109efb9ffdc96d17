/*
 * Maps named corner-radius resource keys to a CornerRadius for each interface look.
 * ApplyCornerRadii writes one value per table row into a ResourceDictionary. GetCornerTopLeft and
 * FindCornerRadius read those values back through Application.Current, so they find them only when
 * that dictionary is within its lookup scope. SetCornerResource binds a Border to a key so the
 * Border follows later writes.
 */
using System.Windows;
using System.Windows.Resources;
using System.Xaml;
using CaltaRio.App;

namespace Support;

internal static class CornerRadiusThemes
{
	public const string SurfaceCorner = "SurfaceCorner";
	public const string FrameCorner = "FrameCorner";
	public const string TileCorner = "TileCorner";
	public const string HeroCorner = "HeroCorner";
	public const string OverlayCorner = "OverlayCorner";
	public const string ControlCorner = "ControlCorner";
	public const string ControlInnerCorner = "ControlInnerCorner";
	public const string TabCorner = "TabCorner";
	public const string TabTopCorner = "TabTopCorner";
	public const string ItemCorner = "ItemCorner";
	public const string RowCorner = "RowCorner";
	public const string CheckCorner = "CheckCorner";
	public const string CheckInnerCorner = "CheckInnerCorner";
	public const string FocusCorner = "FocusCorner";
	public const string SmallCorner = "SmallCorner";
	public const string MarkCorner = "MarkCorner";
	public const string PillCorner = "PillCorner";
	public const string WindowCorner = "WindowCorner";
	public const string VideoCorner = "VideoCorner";
	public const string VideoTopCorner = "VideoTopCorner";

	/// <summary>
	/// Each row holds a key, then its radius for the default, Fluent and Compact looks. A key
	/// without a row here is never written. The float literals widen to double, so 19.6f becomes
	/// about 19.6000003814697 rather than exactly 19.6.
	/// </summary>
	private static readonly (string Resource, CornerRadius Default, CornerRadius Fluent, CornerRadius Compact)[] CornerTable =
	[
		(
			SurfaceCorner,
			new CornerRadius(14),
			new CornerRadius(8),
			new CornerRadius(14)
		),
		(
			FrameCorner,
			new CornerRadius(10),
			new CornerRadius(8),
			new CornerRadius(14)
		),
		(
			TileCorner,
			new CornerRadius(12),
			new CornerRadius(8),
			new CornerRadius(14)
		),
		(
			HeroCorner,
			new CornerRadius(18),
			new CornerRadius(8),
			new CornerRadius(19.6f)
		),
		(
			OverlayCorner,
			new CornerRadius(10),
			new CornerRadius(8),
			new CornerRadius(14)
		),
		(
			ControlCorner,
			new CornerRadius(8),
			new CornerRadius(4),
			new CornerRadius(11.2f)
		),
		(
			ControlInnerCorner,
			new CornerRadius(6),
			new CornerRadius(2),
			new CornerRadius(9.2f)
		),
		(
			TabCorner,
			new CornerRadius(7),
			new CornerRadius(4),
			new CornerRadius(11.2f)
		),
		(
			TabTopCorner,
			new CornerRadius(6, 6, 0, 0),
			new CornerRadius(4, 4, 0, 0),
			new CornerRadius(11.2f, 11.2f, 0, 0)
		),
		(
			ItemCorner,
			new CornerRadius(6),
			new CornerRadius(4),
			new CornerRadius(8.4f)
		),
		(
			RowCorner,
			new CornerRadius(5),
			new CornerRadius(4),
			new CornerRadius(8.4f)
		),
		(
			CheckCorner,
			new CornerRadius(5),
			new CornerRadius(4),
			new CornerRadius(6)
		),
		(
			CheckInnerCorner,
			new CornerRadius(3),
			new CornerRadius(2),
			new CornerRadius(4)
		),
		(
			FocusCorner,
			new CornerRadius(9),
			new CornerRadius(7),
			new CornerRadius(14)
		),
		(
			SmallCorner,
			new CornerRadius(3),
			new CornerRadius(2),
			new CornerRadius(4)
		),
		(
			MarkCorner,
			new CornerRadius(1.5),
			new CornerRadius(1.5),
			new CornerRadius(1.5)
		),
		(
			PillCorner,
			new CornerRadius(99),
			new CornerRadius(99),
			new CornerRadius(99)
		),
		(
			WindowCorner,
			new CornerRadius(8),
			new CornerRadius(8),
			new CornerRadius(8)
		),
		(
			VideoCorner,
			new CornerRadius(8),
			new CornerRadius(8),
			new CornerRadius(8)
		),
		(
			VideoTopCorner,
			new CornerRadius(6, 6, 0, 0),
			new CornerRadius(6, 6, 0, 0),
			new CornerRadius(6, 6, 0, 0)
		),
	];

	/// <summary>
	/// The indexer overwrites an existing key instead of throwing as Add would, so calling this
	/// again with another look replaces every entry. Example: Compact sets ControlCorner to 11.2f.
	/// Any look other than Compact or Fluent takes the Default column, which makes ControlCorner 8.
	/// </summary>
	internal static void ApplyCornerRadii(ResourceDictionary resources, InterfaceLook look)
	{
		foreach (var entry in CornerTable)
		{
			string resource = entry.Resource;
			CornerRadius defaultRadius = entry.Default;
			CornerRadius fluentRadius = entry.Fluent;
			CornerRadius compactRadius = entry.Compact;
			ResourceDictionary dictionary = resources;
			string key = resource;
			CornerRadius radius = look switch
			{
				InterfaceLook.Compact => compactRadius,
				InterfaceLook.Fluent => fluentRadius,
				_ => defaultRadius,
			};
			dictionary[key] = radius;
		}
	}

	internal static double GetCornerTopLeft(string key)
	{
		CornerRadius radius;

		// If there is no current Application, or the key is missing, or its value is not a
		// CornerRadius, the pattern fails and the method returns 0.
		if (System.Windows.Application.Current?.TryFindResource(key) is CornerRadius cr)
		{
			radius = cr;
		}
		else
			return 0;

		return radius.TopLeft;
	}

	internal static CornerRadius FindCornerRadius(string key)
	{
		CornerRadius radius;

		// Uses the same lookup as GetCornerTopLeft. On failure it returns default, which sets all
		// four corners to 0.
		if (System.Windows.Application.Current?.TryFindResource(key) is CornerRadius cr)
		{
			radius = cr;
		}
		else
			return default;

		return radius;
	}

	/// <summary>
	/// This is a dynamic reference, so the Border picks up later changes to the key, such as
	/// another ApplyCornerRadii call. Returning the Border allows chained calls.
	/// </summary>
	internal static T SetCornerResource<T>(this T border, string key) where T : System.Windows.Controls.Border
	{
		border.SetResourceReference(
			System.Windows.Controls.Border.CornerRadiusProperty, key
		);

		return border;
	}
}
