using System.Collections.Generic;
using System.Linq;
using CaltaRio.Core;
using Color = CaltaRio.Core.PlateColor;

namespace Attendance;


/// <summary>Определение цветов регистрационного знака по его пикселям.</summary>
/// <remarks>Пиксели передаются подряд по три байта в порядке B, G, R.</remarks>
public static class PlateClassifier
{
	public static string ExtractCode(string? attributes)
	{
		// Only the text before the first comma is returned.
		if (attributes is { Length: > 0 } && attributes.StartsWith(Resources.Messages.PlateOwnerKeyPrefix(), System.StringComparison.Ordinal))
			return attributes.Split(Resources.Messages.Comma())[0];
		return Resources.Messages.Unknown();
	}
	
	
	/// <summary>Почти все пиксели серые; пустой кадр тоже считается серым.</summary>
	public static bool IsMostlyGrayscale(System.ReadOnlySpan<byte> Bgr)
	{
		var Pixels = Bgr.Length / 3;
		if (Pixels == 0) return true;

		var Coloured = 0;

		for (var I = 0;  I < Pixels;  I++)
		{
			var B = Bgr[I * 3];
			var G = Bgr[I * 3 + 1];
			var R = Bgr[I * 3 + 2];
			var Scatter = System.Math.Max(R, System.Math.Max(G, B)) - System.Math.Min(R, System.Math.Min(G, B));
			if (Scatter > 24) Coloured++;
		}

		// Integer division: under 100 pixels, a single coloured pixel already counts as colour.
		return Coloured <= Pixels / 100;     // цветных не больше процента
	}

	/// <summary>Цвета знака с проверкой полос по бокам от него.</summary>
	/// <remarks>Если боковые полосы того же цвета, что и фон (для белого - все имеющиеся,
	/// для прочих - хотя бы одна), цвет принадлежит окружению, и знак считается неопределённым.</remarks>
	public static PlateScheme ClassifyWithSides(System.ReadOnlySpan<byte> Bgr, System.ReadOnlySpan<byte> Reference, System.ReadOnlySpan<byte> Left, System.ReadOnlySpan<byte> Right)
	{
		var Scheme = Classify(Bgr, Reference);
		if (!Scheme.Known) return Scheme;

		// 48 bytes is 16 pixels, the same minimum that Classify uses.
		var HasLeft = Left.Length >= 48;
		var HasRight = Right.Length >= 48;
		if (!HasLeft && !HasRight) return Scheme;

		var LeftSame = HasLeft && Tally(Left).Class == Scheme.Ground;
		var RightSame = HasRight && Tally(Right).Class == Scheme.Ground;
		var Surrounding = Scheme.Ground == Color.White
			? (LeftSame || !HasLeft) && (RightSame || !HasRight)
			: LeftSame || RightSame;

		return Surrounding ? PlateScheme.Empty : Scheme;
	}

	/// <summary>Цвета знака по его пикселям.</summary>
	/// <remarks>
	/// Серость проверяется по <paramref name="Reference"/>, если он задан, и по самому знаку.
	/// </remarks>
	public static PlateScheme Classify(System.ReadOnlySpan<byte> Bgr, System.ReadOnlySpan<byte> Reference = default)
	{
		var Pixels = Bgr.Length / 3;
		// `&&` binds tighter than `||`. With a reference of at least one pixel, the frame is
		// rejected only when both it and the plate are mostly grey. Fewer than 16 pixels are
		// always rejected.
		if (Pixels < 16 || IsMostlyGrayscale(Reference.Length >= 3 ? Reference : Bgr) && IsMostlyGrayscale(Bgr)) return PlateScheme.Empty;

		var (Class, Pitch, Blat) = Tally(Bgr);
		if (Class == Color.Unknown) return PlateScheme.Empty;

		Color Letters;

		if (Class == Color.White || Class == Color.Yellow)
			Letters = Blat * 3 >= Pitch + Blat && Blat >= Pixels / 40 ? Color.Red : Color.Unknown;
		else Letters = Color.White;

		return new PlateScheme(Class, Letters);
	}

	private static (float Hue, float Sat) Tone(int R, int G, int B)
	{
		var Top = System.Math.Max(R, System.Math.Max(G, B));
		var Bot = System.Math.Min(R, System.Math.Min(G, B));
		var Span = Top - Bot;
		if (Top == 0 || Span == 0) return (0, 0);     // чёрное и серое - без оттенка

		var Hue = Top == R ? 60f * ((float)(G - B) / Span)
				: Top == G ? 60f * ((float)(B - R) / Span + 2)
				: 60f * ((float)(R - G) / Span + 4);
		// With R on top and B > G the hue is negative. It is wrapped into 0..360.
		if (Hue < 0) Hue += 360;
		return (Hue, (float)Span / Top);
	}

	/// <summary>Подсчёт пикселей по цветам: цвет фона, набравший не меньше четверти
	/// пикселей, число тёмных пикселей и число ярких красных.</summary>
	private static (Color Class, int Pitch, int Blat) Tally(System.ReadOnlySpan<byte> Bgr)
	{
		var Pixels = Bgr.Length / 3;
		if (Pixels == 0) return (Color.Unknown, 0, 0);

		var Maximum = new float[Pixels];

		for (var I = 0;  I < Pixels;  I++)

		Maximum[I] = System.Math.Max(Bgr[I * 3], System.Math.Max(Bgr[I * 3 + 1], Bgr[I * 3 + 2])) / 255f;

		var Sorted = (float[]) Maximum.Clone();
		System.Array.Sort(Sorted);
		// Brightness is scaled to the 95th percentile, floored at 0.15, so a dim frame is
		// stretched. For 100 pixels this is Sorted[95].
		var Top = System.Math.Max(Sorted[(int) (Pixels * 0.95)], 0.15f);

		int  White = 0, Yellow = 0, Blue = 0, Red = 0, Dull = 0;


		for (var p = 0;  p < Pixels;  p++)
		{
			int B = Bgr[p * 3], G = Bgr[p * 3 + 1], R = Bgr[p * 3 + 2];
			var (Hue, Saturation) = Tone( R,  G,  B);
			var Light = System.Math.Min(1f, Maximum[p] / Top);

			if (Light < 0.35f) { Dull++; continue; }     // тень не знак
			if (Saturation < 0.22f)
			{
				if (Light >= 0.6f) White++;
				continue;
			}
			if (Saturation < 0.35f) continue;            // слабый оттенок не учитывается
			if (Hue >= 30 && Hue <= 70 && Light >= 0.45f) Yellow++;
			else if (Hue >= 185 && Hue <= 255)            Blue++;
			else if (Hue <= 15 || Hue >= 340)
				if (Light >= 0.4f) Red++;
		}

		// Побеждает цвет с наибольшим числом пикселей; меньше четверти кадра - цвет не определён.
		var Sort = new[] { (Class: Color.White, Score: White), (Class: Color.Yellow, Score: Yellow), (Class: Color.Blue, Score: Blue), (Class: Color.Red, Score: Red) }.
			MaxBy(Result => Result.Score);
		// Integer quarter, so 99 pixels need 24. On a tie MaxBy keeps the first entry, White
		// before Yellow, Blue and Red.
		return (Sort.Score < Pixels / 4 ? Color.Unknown : Sort.Class, Dull, Red);
	}

	/// <summary>Самое частое из известных сочетаний; <see cref="PlateScheme.Empty"/>, если известных нет.</summary>
	public static PlateScheme MostCommonScheme(System.Collections.Generic.IEnumerable<PlateScheme> Calls)
	{
		var Class = global::System.Linq.Enumerable.
			GroupBy(global::System.Linq.Enumerable.Where(Calls, Known => Known.Known), Need => Need).
			OrderByDescending(Category => global::System.Linq.Enumerable.Count(Category)).
			Select(Category => Category.Key); 
		// The sort is stable, so tied combinations go to the one seen first.
		return Class.FirstOrDefault(PlateScheme.Empty);
	}
}
