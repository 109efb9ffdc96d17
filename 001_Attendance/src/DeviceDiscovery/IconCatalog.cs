/*
 * Turns text labels into small vector icons. ParseLabel matches the start of a label against
 * LabelAliases, whose keys are resource strings, and returns an icon key together with the rest of
 * the label. AllIcons holds the icon entries, each with SVG-style path data and a rotation. One
 * entry's path is not written out by hand: MirrorPath builds it by reflecting another path across
 * x = 8 while the class initializes.
 */
using System.Globalization;

namespace DeviceDiscovery;
public static class IconCatalog {
	/// <summary>
	/// Several entries share one Path and differ only in Key or Rotate; Rotate is 0 unless given.
	/// </summary>
	public sealed record IconEntry(string Key, string Path, double Rotate = 0);

	/// <summary>
	/// Aliases are tried in the dictionary's enumeration order, and the first alias that is a
	/// prefix of the label decides the result. An exact match returns an empty rest. An alias
	/// followed by a space returns the text after that space.
	/// </summary>
	public static bool ParseLabel(string label, out string key, out string rest) {
		// If the method returns false, key stays empty and rest holds the whole label, or an empty
		// string when the label is null.
		key = "";
		rest = label ?? "";
		if (string.IsNullOrEmpty(label)) {
			return false;
		}
		foreach (var (alias, target) in LabelAliases) {
			// Ordinal comparison makes the match case-sensitive and independent of culture.
			if (label.StartsWith(alias, StringComparison.Ordinal)) {
				if (label.Length == alias.Length) {
					key = target;
					rest = "";
					return true;
				}
				// The alias must be followed by a space, so it cannot match just the start of a
				// longer word. When it is not, the method returns false at once and tries no other
				// alias.
				if (label[alias.Length] != ' ') {
					return false;
				}
				key = target;
				// Only one separating space is removed, so with an alias "ab" the label "ab  x"
				// would give rest " x".
				rest = label.Substring(alias.Length + 1);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Mirrors path data horizontally by replacing each absolute x coordinate with 16 - x. Path
	/// commands are handled one at a time, and Take pulls each command's arguments from the shared
	/// token list.
	/// </summary>
	private static string MirrorPath(string path) {
		// Commas become spaces before the split, so every number is its own token. A command
		// letter can still carry its first number glued on, as in "M14".
		var tokens = path.Replace(",", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var parts = new List<string>();
		for (int index = 0; index < tokens.Length; index++) {
			var token = tokens[index];
			var command = token[0];
			// With a glued number such as "M14", the "14" is held in pending so that Take uses it
			// as the first argument.
			string? pending = token.Length > 1 ? token.Substring(1) : null;
			switch (command) {
				case 'M':
				case 'L': {
					// M and L mirror the x of their single point and keep y. The comma written
					// between them keeps the pair together if the output is split again.
					var args = Take(2).ToArray();
					parts.Add($"{command}{MirrorValue(args[0])},{args[1]}");
					break;
				}
				case 'H': {
					var args = Take(1).ToArray();
					parts.Add("H" + MirrorValue(args[0]));
					break;
				}
				case 'V': {
					var args = Take(1).ToArray();
					// A vertical line carries no x coordinate, so V is copied unchanged.
					parts.Add("V" + args[0]);
					break;
				}
				case 'A': {
					var args = Take(7).ToArray();
					// The fifth argument is the sweep flag, and a mirrored arc turns the other
					// way, so "0" becomes "1" and any other text becomes "0". The radii, rotation
					// and large-arc flag are kept, and only the end point's x is mirrored.
					parts.Add($"A{args[0]},{args[1]} {args[2]} {args[3]} {(args[4] == "0" ? "1" : "0")} {MirrorValue(args[5])},{args[6]}");
					break;
				}
				// Lowercase relative commands and the bare numbers after them land here and are
				// copied unchanged. For example, "M 14,8 a 4 4 0 1 1 0 8 a 4 4 0 1 1 0 -8" becomes
				// "M2,8 a 4 4 0 1 1 0 8 a 4 4 0 1 1 0 -8".
				default:
					parts.Add(token);
					break;
			}

			// Take moves the shared index past every token it consumes, so the outer loop resumes
			// at the next command. It fills a list straight away instead of yielding, so the index
			// has moved before the caller reads the arguments. If too few tokens follow a command,
			// the indexing throws IndexOutOfRangeException.
			IEnumerable<string> Take(int count) {
				var taken = new List<string>();
				if (pending != null) {
					taken.Add(pending);
					pending = null;
					count--;
				}
				for (int i = 0; i < count; i++) {
					taken.Add(tokens[++index]);
				}
				return taken;
			}
		}
		return string.Join(" ", parts);
	}

	/// <summary>
	/// Parsing and formatting use the invariant culture, so the decimal point is read the same
	/// under any locale. For example, 14 becomes 2 and 1.5 becomes 14.5. Text that is not a number
	/// throws FormatException.
	/// </summary>
	internal static string MirrorValue(string value) =>
		(16d - double.Parse(value, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// This entry also appears in AllIcons under the key "liquid", which one alias targets.
	/// </summary>
	private static readonly IconEntry LiquidCoolingPlate = new("liquid", "M 8,6 a 2 2 0 1 1 0 4", 0);
	/// <summary>
	/// Static initializers run in the order they are written, and AllIcons reads
	/// LiquidOperating.Path. This field must therefore stay above AllIcons; if it came later it
	/// would still be null, and the type initializer would throw.
	/// </summary>
	private static readonly IconEntry LiquidOperating = new("operating", "M 14,8 a 4 4 0 1 1 0 8 a 4 4 0 1 1 0 -8", 0);
	/// <summary>
	/// Entries that share a path differ only by key or by rotation. "operating mode" is built from
	/// LiquidOperating through MirrorPath. Not every entry has an alias: "odd redundance" and "SEF
	/// term edges", for example, have none.
	/// </summary>
	public static readonly IReadOnlyList<IconEntry> AllIcons = [
		new("allow", "M 9.6885 12.0718 l 11.2597 -5.67 l 11.286 5.67 L 19.7566 0.5972 M 19.8136 0.65 L 19.8136 12.0718 l 9.9184 -5.641 l 10.5912 5.5624 L 30.8713 18.338 l 9.4293 -5.3623 M 21.3718 21.3637 l 1.282 12.295 c 0 0 -14.501 0.0939 -18.7918 0.0939 C 10.4126 33.7526 8.8236 35.5456 8.8236 37.7536 c 0 2.176 1.5592 4 3.6116 4 c 2.0144 0 30.7028 -0.074 30.7028 -0.074 c 2.2008 0 3.9208 -1.7256 3.9208 -3.925 c 0 -2.2004 -1.72 -3.9356 -3.9208 -3.9356 c -0.1128 0 -15.9294 0.0254 -15.9294 0.0254", 0),
		new("block", "M 23.8088 7.937 L 27.684 8.0434 C 28.1536 8.0562 28.6084 7.8634 28.9293 7.524 L 31.6107 4.688 M 10.0747 9.113 c 0 0 -1.3932 -1.518 -2.1208 -2.3424 c -0.324 -0.3672 -0.748 -0.5512 -1.1772 -0.5288 c -1.4624 0.0768 -3.32 0.1804 -4.642 0.2388 c -0.8656 0.0364 -1.5772 0.6856 -1.7452 1.5348 C 0.099 9.5438 0.0418 11.4884 0.0418 11.4884 c 0 0.1316 0.0126 0.2636 0.0382 0.393 c 0.1684 0.8492 0.7112 1.4988 1.5768 1.5348 c 1.5752 0.0656 2.824 0.1322 3.2886 0.165 c 0.5064 0.0348 0.9856 -0.2808 1.26 -0.7108 l 1.4636 -2.2852 c 0.306 -0.4776 0.306 -1.0612 0 -1.5388", 0),
		new("light green star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		new("orange star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		new("green star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		new("red star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		LiquidOperating,
		new("operating mode", MirrorPath(LiquidOperating.Path), 0),
		new("magenta star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		new("black star", "M 14 6 L 16 9 L 20 9 L 17 12 L 18 16 L 14 14 L 11 17 L 12 13 L 9 10 L 13 10", 0),
		new("off", "M 15,8 L 9,18 L 19,18 L 16,8 L 15,8", 0),
		new("empty", "M 14 7", 0),
		LiquidCoolingPlate,
		new("operating liquid plate", "M 8,6 a 2 2 0 1 1 0 4", 90),
		new("vertical liquid plate", "M 8,6 a 2 2 0 1 1 0 4", 180),
		new("horizontal liquid plate", "M 8,6 a 2 2 0 1 1 0 4", 270),
		new("light green plate", "M 8,6 a 2 2 0 1 1 0 4", 45),
		new("orange plate", "M 8,6 a 2 2 0 1 1 0 4", 135),
		new("green plate", "M 8,6 a 2 2 0 1 1 0 4", 225),
		new("red plate", "M 8,6 a 2 2 0 1 1 0 4", 315),
		new("magenta plate", "M 14 8 L 20 14 L 8 20", 0),
		new("black plate", "M 14 9 L 20 15 L 14 19", 0),
		new("circle", "M 14,8 a 6 6 0 1 1 0 12 a 6 6 0 1 1 0 -12", 0),
		new("error start", "M 14,8 a 4 4 0  1 1 0,8 a 4 4 0 1 1 0 -8M 14,8 l 4,4 l -4,4", 0),
		new("SEF term", "M 14,8 a 4 4 0 1 1 0 8 a 4 4 0 1 1 0 -8 M 14,8 L 18 12 L 14 16", 0),
		new("SEF operating term", "M 16,8 a 5 5 0 1 1 0 10 a 5 5 0 1 1 0 -10 M 14,8 L 18 12 L 14 16 M 10,6 a 2 2 0 1 1 0 4", 0),
		new("DT (processed) or no processed", "M 12 14 L 16 14 M 14 12 L 14 16 M 12 20 L 16 20", 0),
		new("uncalibrated", "M 12 14 L 16 14", 0),
		new("fixed edges", "M 10 12 L 18 20", 0),
		new("pause edges", "M 10 20 L 18 12", 0),
		new("resume edges", "M 10 16 L 18 16", 0),
		new("start edges", "M 12 12 L 12 20", 0),
		new("stop edges", "M 16 12 L 16 20", 0),
		new("SEF term edges", "M 12 12 L 12 20 M 16 12 L 16 20 M 14 12 L 14 20", 0),
		new("SEF operating term edges", "M 10 16 L 18 16 M 12 12 L 12 20 M 16 12 L 16 20 M 14 12 L 14 20", 0),
		new("on operating term edges", "M 10 14 L 18 14 M 12 20 L 18 20", 0),
		new("off operating term edges", "M 10 14 L 18 14 M 12 20 L 16 20", 0),
		new("redundance", "M 12 20 L 16 20 L 14 18 L 16 16 L 12 16", 0),
		new("odd redundance", "M 12 20 L 16 20 L 14 19 L 16 16 L 12 16", 0),
		new("empty redundance", "M 12 20 L 16 20 L 14 18 L 16 16", 0),
		new("empty odd redundance", "M 12 20 L 16 20 L 14 19 L 16 16", 0),
		new("STN", "M 12 12 L 16 12 M 12 14 L 16 14 M 12 16 L 16 16 M 12 20 L 16 20 M 9 8 A 0.6 0.6 0 0 1 19 8 M 11 9 A 0.5 0.5 0 0 1 17 9 M 8.2 10 A 0.5 0.5 0 0 1 19.5 10", 0),
		new("C", "M 1.3469,1.1565 A 0.5 0.5 0 0 1 4.2534,1.0726 M 2.1511,3.3551 A 0.2 0.2 0 0 1 3.4491,3.2712 M 1,5 A 0.2 0.2 0 0 1 4.6001,5", 0),
		new("K/F", "M 1.0269,1.1242 A 0.5 0.5 0 0 1 2.7534,0.3126 M 7.0576,0.6777 L 4.0726,4.8914 M 1.0891,4.5118 A 0.5 0.5 0 0 1 3.1456,0.5347 M 2.1511,3.3551 A 0.2 0.2 0 0 1 3.4491,3.2712 M 5,6 L 5,2.5 M 8.0038,5.9714 L 7.981,6.0125 M 1,5 A 0.2 0.2 0 0 1 4.6001,5", 0),
		new("R", "M 1.0809,1.0327 A 0.6 0.6 0 0 1 2.6808,0.5934 M 1.0891,5 L 3.1456,0.5347 M 1.7206,3.3339 A 0.2 0.2 0 0 1 3.0656,3.1996 M 8,6 L 5.5545,2.931 M 8.2211,5.0338 A 0.8 0.8 0 0 1 7.3193,5.5134", 0),
		new("N", "M 0.7,0 L 0.7,6 L 8.185,0 L 8.185,6", 0),
		new("serial pause operating liquid", "M 8,8 L 8,16 M 11,8 L 11,16 M 14,8 a 4 4 0 1 1 0 8 a 4 4 0 1 1 0 -8", 0),
		new("serial resume", "M 8,12 L 20,12 L 20,18", 0),
		new("serial fix", "M 19,12 L 15,18 L 11,12 L 7,18", 0),
		new("serial view", "M 14,8 A 6 6 0 1 1 14,20 A 6 6 0 1 1 14,8 M 12,11 L 6,17 L 14,21", 0),
		new("serial continue", "M 7,12 L 20,12 M 12,8 L 16,12 L 12,16", 0),
		new("serial log", "M 7,13 L 13,15 L 21,9", 0),
		new("serial cancel", "M 8,16 L 14,8 L 20,16", 0),
		new("serial no cancel", "M 20,16 L 14,8 L 8,16", 0),
		new("serial busy", "M7,13 L13,13 L14.5,15 L13.5,17 L8,17", 0)
	];

	/// <summary>
	/// Each value is a Key found in AllIcons, and several aliases share one target; three of them
	/// lead to "operating". The indexer form of this initializer assigns rather than adds, so if
	/// two resource strings were equal the later line would win and no exception would be thrown.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> LabelAliases = new Dictionary<string, string> {
		[Resources.Messages.acS()] = "allow",
		[Resources.Messages.acs()] = "block",
		[Resources.Messages.acT()] = "light green star",
		[Resources.Messages.act()] = "orange star",
		[Resources.Messages.acU()] = "green star",
		[Resources.Messages.acu()] = "red star",
		[Resources.Messages.acV()] = "operating",
		[Resources.Messages.acv()] = "operating mode",
		[Resources.Messages.acW()] = "magenta star",
		[Resources.Messages.acw()] = "SEF operating term edges",
		[Resources.Messages.acX()] = "black star",
		[Resources.Messages.acx()] = "off",
		[Resources.Messages.acY()] = "empty",
		[Resources.Messages.acy()] = "liquid",
		[Resources.Messages.acZ()] = "vertical liquid plate",
		[Resources.Messages.acz()] = "horizontal liquid plate",
		[Resources.Messages.aDA()] = "operating liquid plate",
		[Resources.Messages.aDa()] = "light green plate",
		[Resources.Messages.aDB()] = "orange plate",
		[Resources.Messages.aDb()] = "green plate",
		[Resources.Messages.aDC()] = "red plate",
		[Resources.Messages.kL()] = "magenta plate",
		[Resources.Messages.aDc()] = "black plate",
		[Resources.Messages.aDD()] = "circle",
		[Resources.Messages.PW()] = "error start",
		[Resources.Messages.aDd()] = "error start",
		[Resources.Messages.aDE()] = "SEF term",
		[Resources.Messages.aDe()] = "SEF operating term",
		[Resources.Messages.Bp()] = "DT (processed) or no processed",
		[Resources.Messages.aDF()] = "uncalibrated",
		[Resources.Messages.aDf()] = "fixed edges",
		[Resources.Messages.aDG()] = "pause edges",
		[Resources.Messages.aDg()] = "resume edges",
		[Resources.Messages.aDH()] = "start edges",
		[Resources.Messages.aDh()] = "stop edges",
		[Resources.Messages.aDI()] = "stop edges",
		[Resources.Messages.aDi()] = "STN",
		[Resources.Messages.aDJ()] = "on operating term edges",
		[Resources.Messages.aDj()] = "off operating term edges",
		[Resources.Messages.aDK()] = "redundance",
		[Resources.Messages.aDk()] = "magenta plate",
		[Resources.Messages.aDL()] = "C",
		[Resources.Messages.aDl()] = "serial pause operating liquid",
		[Resources.Messages.aDM()] = "serial fix",
		[Resources.Messages.aDm()] = "serial resume",
		[Resources.Messages.aDN()] = "serial cancel",
		[Resources.Messages.aDn()] = "operating",
		[Resources.Messages.aDO()] = "K/F",
		[Resources.Messages.aDo()] = "R",
		[Resources.Messages.aDP()] = "N",
		[Resources.Messages.aDp()] = "serial busy",
		[Resources.Messages.aDQ()] = "serial view",
		[Resources.Messages.aDq()] = "serial continue",
		[Resources.Messages.aDR()] = "serial log",
		[Resources.Messages.aDr()] = "serial no cancel",
		[Resources.Messages.aDS()] = "operating",
	};
}
