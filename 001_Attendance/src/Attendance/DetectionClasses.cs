/*
 * Static catalogue that pairs integer class ids with a label and a group string taken from
 * Resources.Messages, and derives lookup tables from that one array when the type is initialised.
 * Groups, the id dictionary and LabelPairs are all built from Classes by static initialisers,
 * which run in textual order, so Classes has to stay declared above them or they would read a null
 * array. Detector.Decode calls IsKnownClass for the class columns it scores, so this array also
 * decides which classes can be detected at all, while the describe and label methods turn an id
 * back into text.
 */
namespace Attendance;

/// <summary>Katalog klas COCO: identyfikator, etykieta i grupa.</summary>
public static class DetectionClasses {
	public const string PersonKey = "person";
	public const string VehicleKey = "vehicle";
	public static readonly int[] PairedClassIds = [15, 16];
	/// <summary>
	/// Every id listed here appears in Classes under the group value Lk(), though that group also
	/// holds ids 1, 4, 6 and 8.
	/// </summary>
	public static readonly int[] VehicleClassIds = [2, 3, 5, 7]; // pojazdy

	/// <summary>
	/// Positional record, so instances compare by their Class, Label and Group values.
	/// </summary>
	public sealed record ClassInfo(int Class, string Label, string Group);

	/// <summary>
	/// Class ids must be unique: ById is built with ToDictionary, which throws on a duplicate key
	/// and would fail the whole type initialiser. Array order also matters, because LabelPairs
	/// keeps it.
	/// </summary>
	public static readonly ClassInfo[] Classes = [
		new(0,  Resources.Messages.Lm(),  Resources.Messages.Lm()),
		new(3,  Resources.Messages.LN(),  Resources.Messages.Lk()),
		new(2,  Resources.Messages.Ln(),  Resources.Messages.Lk()),
		new(7,  Resources.Messages.LO(),  Resources.Messages.Lk()),
		new(5,  Resources.Messages.Lo(),  Resources.Messages.Lk()),
		new(1,  Resources.Messages.LP(),  Resources.Messages.Lk()),
		new(6,  Resources.Messages.Lp(),  Resources.Messages.Lk()),
		new(8,  Resources.Messages.LQ(),  Resources.Messages.Lk()),
		new(4,  Resources.Messages.Lq(),  Resources.Messages.Lk()),
		new(16, Resources.Messages.LR(),  Resources.Messages.Lr()),
		new(15, Resources.Messages.LS(),  Resources.Messages.Lr()),
		new(14, Resources.Messages.Ls(),  Resources.Messages.Lr()),
		new(19, Resources.Messages.LT(),  Resources.Messages.Lr()),
		new(17, Resources.Messages.Lt(),  Resources.Messages.Lr()),
		new(18, Resources.Messages.LU(),  Resources.Messages.Lr()),
		new(20, Resources.Messages.Lu(),  Resources.Messages.Lr()),
		new(21, Resources.Messages.LV(),  Resources.Messages.Lr()),
		new(22, Resources.Messages.Lv(),  Resources.Messages.Lr()),
		new(23, Resources.Messages.LW(),  Resources.Messages.Lr()),
		new(24, Resources.Messages.Lw(),  Resources.Messages.LX()),
		new(26, Resources.Messages.Lx(),  Resources.Messages.LX()),
		new(28, Resources.Messages.LY(),  Resources.Messages.LX()),
		new(25, Resources.Messages.Ly(),  Resources.Messages.LX()),
		new(27, Resources.Messages.LZ(),  Resources.Messages.LX()),
		new(67, Resources.Messages.bs(),  Resources.Messages.Lz()),
		new(63, Resources.Messages.lA(),  Resources.Messages.Lz()),
		new(62, Resources.Messages.la(),  Resources.Messages.Lz()),
		new(66, Resources.Messages.lB(),  Resources.Messages.Lz()),
		new(64, Resources.Messages.lb(),  Resources.Messages.Lz()),
		new(65, Resources.Messages.lC(),  Resources.Messages.Lz()),
		new(43, Resources.Messages.lc(),  Resources.Messages.lD()),
		new(39, Resources.Messages.ld(),  Resources.Messages.lD()),
		new(41, Resources.Messages.lE(),  Resources.Messages.lD()),
		new(40, Resources.Messages.le(),  Resources.Messages.lD()),
		new(45, Resources.Messages.lF(),  Resources.Messages.lD()),
		new(42, Resources.Messages.lf(),  Resources.Messages.lD()),
		new(44, Resources.Messages.lG(),  Resources.Messages.lD()),
		new(46, Resources.Messages.lg(),  Resources.Messages.lH()),
		new(47, Resources.Messages.lh(),  Resources.Messages.lH()),
		new(49, Resources.Messages.lI(),  Resources.Messages.lH()),
		new(48, Resources.Messages.li(),  Resources.Messages.lH()),
		new(50, Resources.Messages.lJ(),  Resources.Messages.lH()),
		new(51, Resources.Messages.lj(),  Resources.Messages.lH()),
		new(52, Resources.Messages.lK(),  Resources.Messages.lH()),
		new(53, Resources.Messages.lk(),  Resources.Messages.lH()),
		new(54, Resources.Messages.lL(),  Resources.Messages.lH()),
		new(55, Resources.Messages.ll(),  Resources.Messages.lH()),
		new(56, Resources.Messages.lM(),  Resources.Messages.lm()),
		new(57, Resources.Messages.lN(),  Resources.Messages.lm()),
		new(59, Resources.Messages.ln(),  Resources.Messages.lm()),
		new(60, Resources.Messages.lO(),  Resources.Messages.lm()),
		new(58, Resources.Messages.lo(),  Resources.Messages.lm()),
		new(61, Resources.Messages.lP(),  Resources.Messages.lm()),
		new(68, Resources.Messages.lp(),  Resources.Messages.lQ()),
		new(69, Resources.Messages.lq(),  Resources.Messages.lQ()),
		new(70, Resources.Messages.lR(),  Resources.Messages.lQ()),
		new(71, Resources.Messages.lr(),  Resources.Messages.lQ()),
		new(72, Resources.Messages.lS(),  Resources.Messages.lQ()),
		new(9,  Resources.Messages.ls(),  Resources.Messages.lT()),
		new(10, Resources.Messages.lt(),  Resources.Messages.lT()),
		new(11, Resources.Messages.lU(),  Resources.Messages.lT()),
		new(12, Resources.Messages.lu(),  Resources.Messages.lT()),
		new(13, Resources.Messages.lV(),  Resources.Messages.lT()),
		new(32, Resources.Messages.lv(), Resources.Messages.lW()),
		new(36, Resources.Messages.lw(), Resources.Messages.lW()),
		new(38, Resources.Messages.lX(), Resources.Messages.lW()),
		new(34, Resources.Messages.lx(), Resources.Messages.lW()),
		new(35, Resources.Messages.lY(), Resources.Messages.lW()),
		new(29, Resources.Messages.ly(), Resources.Messages.lW()),
		new(33, Resources.Messages.lZ(), Resources.Messages.lW()),
		new(30, Resources.Messages.lz(), Resources.Messages.lW()),
		new(31, Resources.Messages.MA(), Resources.Messages.lW()),
		new(37, Resources.Messages.Ma(), Resources.Messages.lW()),
		new(73, Resources.Messages.MB(), Resources.Messages.Mb()),
		new(74, Resources.Messages.MC(), Resources.Messages.Mb()),
		new(75, Resources.Messages.Mc(), Resources.Messages.Mb()),
		new(76, Resources.Messages.MD(), Resources.Messages.Mb()),
		new(77, Resources.Messages.Md(), Resources.Messages.Mb()),
		new(78, Resources.Messages.ME(), Resources.Messages.Mb()),
		new(79, Resources.Messages.Me(), Resources.Messages.Mb()),
	];

	/// <summary>
	/// One entry per distinct Group value, compared by string equality across all entries.
	/// </summary>
	public static readonly string[] Groups = [.. Classes.Select(c => c.Group).Distinct()];
	/// <summary>
	/// Private id index behind IsKnownClass, DescribeClass and GetLabel, so lookups don't scan
	/// Classes.
	/// </summary>
	private static readonly Dictionary<int, ClassInfo> ById = Classes.ToDictionary(c => c.Class);

	/// <summary>
	/// Filters on a fixed id set and keeps Classes order, so the pairs come out for ids 0, 3, 2, 7,
	/// 5, 1 in that sequence; an id in the filter that is missing from Classes is simply absent.
	/// </summary>
	public static readonly (int, string)[] LabelPairs = [.. Classes.Where(c => c.Class is 0 or 1 or 2 or 3 or 5 or 7).Select(c => (c.Class, c.Label))];

	/// <summary>
	/// Decode skips any output column whose index fails this test, so a class id removed from
	/// Classes is never picked as best class.
	/// </summary>
	public static bool IsKnownClass(int classId) => ById.ContainsKey(classId);

	/// <summary>
	/// Three cases in order: id 0 returns Gf(); a catalogued id whose Group string equals Lk()
	/// returns Ll(); anything else, known or not, returns LL() followed by the number, so 16 and an
	/// unknown 99 both fall through, giving LL() plus "16" or "99".
	/// </summary>
	public static string DescribeClass(int classId) => classId == 0 ? Resources.Messages.Gf() : ById.TryGetValue(classId, out ClassInfo? info) && info.Group == Resources.Messages.Lk() ? Resources.Messages.Ll() : $"{Resources.Messages.LL()}{classId}";

	/// <summary>
	/// Unknown ids, including negatives, get LM() instead of throwing.
	/// </summary>
	public static string GetLabel(int classId) => ById.TryGetValue(classId, out ClassInfo? info) ? info.Label : Resources.Messages.LM();

}
