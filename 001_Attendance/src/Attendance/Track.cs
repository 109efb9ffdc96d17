/*
 * Keeps the state of one tracked object across frames: created from its first detection, then fed
 * later matches through Update, which smooths velocity for PredictBox, counts class votes, trims
 * the score history and moves the stillness anchor or starts the low-posture timer. Presence
 * samples arrive separately; the region, count and line-side collections are only exposed here.
 */
namespace Attendance;

/// <summary>Ślad jednego obiektu: ostatnia detekcja, prędkość, kotwica bezruchu oraz historia wyników i obecności.</summary>
public sealed class Track(int id, Detection detection, DateTime seen) {
	public static readonly TimeSpan PresenceWindow = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Votes per class id; ClassId reports the id with the most votes, so one misclassified frame
	/// does not change the track's class.
	/// </summary>
	private readonly Dictionary<int, int> ClassHits = new() { [detection.ClassId] = 1 };
	private readonly Queue<(DateTime t, double v)> scores = new([(seen, detection.Score)]);
	private readonly Queue<(DateTime t, double v)> presenceSamples = new();

	public int Id { get; } = id; public Detection Detection { get; private set; } = detection; public Devices.Point2D? Previous { get; private set; }
	public Devices.Point2D Foot => Detection.Box.Foot;
	public DateTime FirstSeen { get; } = seen; public DateTime LastSeen { get; private set; } = seen;
	public int Hits { get; private set; } = 1;
	public int ClassId => ClassHits.MaxBy(b => b.Value).Key; public double Vx { get; private set; } public double Vy { get; private set; } // unormowane na szer./wys. klatki na sekundę
	public Devices.Point2D Anchor { get; private set; } = detection.Box.Foot;
	public DateTime StillSince { get; private set; } = seen;
	public double StandH { get; private set; } = detection.Box.Height; public double StandW { get; private set; } = detection.Box.Width;
	public DateTime? LowSince { get; private set; }

	public bool HadStrongRecentScore(double minScore, TimeSpan maxAge) => scores.Any(look => look.v >= minScore && LastSeen - look.t <= maxAge);
	public void RecordPresence(double value, DateTime at) { presenceSamples.Enqueue((at, value)); while (presenceSamples.Count > 0 && at - presenceSamples.Peek().t > PresenceWindow) presenceSamples.Dequeue(); }
	/// <summary>
	/// Counts samples within PresenceWindow of LastSeen; true when at least half reach .1, e.g.
	/// values .05, .2, .3 give 2*2 &gt;= 3; null with none in range.
	/// </summary>
	public bool? Present { get { int ok = presenceSamples.Count(look => LastSeen - look.t <= PresenceWindow), good = presenceSamples.Count(look => LastSeen - look.t <= PresenceWindow && look.v >= .1); return ok > 0 ? good * 2 >= ok : null; } }
	public double? ShareNow => presenceSamples.Count > 0 && presenceSamples.Last().t == LastSeen ? presenceSamples.Last().v : null;
	public Dictionary<int, (bool C, DateTime First)> Regions { get; } = []; public HashSet<int> Reported { get; } = [];
	public Dictionary<int, (string K, DateTime At)> Counted { get; } = []; public HashSet<(int No, string D)> CountedWays { get; } = []; public Dictionary<int, (int S, Devices.Point2D Foot)> LineSides { get; } = [];

	/// <summary>
	/// Elapsed time is clamped to 0..2 s, so a stale track drifts by at most two seconds of
	/// velocity; size is kept.
	/// </summary>
	public BoundingBox PredictBox(DateTime at) { double elapsed = Math.Clamp((at - LastSeen).TotalSeconds, 0, 2); BoundingBox box = Detection.Box; return box with { X = box.X + Vx * elapsed, Y = box.Y + Vy * elapsed }; }

	public void Update(Detection next, DateTime now) {
		double dt = (now - LastSeen).TotalSeconds;
		// Smoothing is 60% old, 40% new: Vx 0 with X moving .02 in .1 s gives .08. The dt guard
		// avoids dividing by a near-zero gap.
		if (dt > .01) { Vx = .6 * Vx + .4 * (next.Box.X - Detection.Box.X) / dt; Vy = .6 * Vy + .4 * (next.Box.Y - Detection.Box.Y) / dt; }
		Previous = Foot; Detection = next; LastSeen = now; Hits++; ClassHits[next.ClassId] = ClassHits.GetValueOrDefault(next.ClassId) + 1; scores.Enqueue((now, next.Score)); while (scores.Count > 1 && now - scores.Peek().t > TimeSpan.FromSeconds(5)) scores.Dequeue();
		Devices.Point2D foot = next.Box.Foot;
		// Moving beyond max(.015, a quarter of the box) on either axis resets anchor, standing
		// size and low timer; otherwise height at most 85% of StandH (e.g. .33 against .4) sets
		// LowSince once, keeping the earliest time.
		if (Math.Abs(foot.X - Anchor.X) > Math.Max(.015, next.Box.Width / 4) || Math.Abs(foot.Y - Anchor.Y) > Math.Max(.015, next.Box.Height / 4)) { Anchor = foot; StillSince = now; StandH = next.Box.Height; StandW = next.Box.Width; LowSince = null; }
		else if (next.Box.Height <= StandH * .85 && next.Box.Width <= StandW * 1.2) LowSince ??= now;
		else LowSince = null;
	}
}
