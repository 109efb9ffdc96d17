/*
 * Runs the loaded AI object detectors over a camera channel's recordings in a time range and
 * stores what they find as recording events. RunAsync loads the detectors, waits on a gate shared
 * by every instance and reloads the channel's analytics settings. AnalyzeAsync then splits the
 * range into spans of at most ten minutes and picks a way of getting frames: streamed key frames,
 * streamed full frames, speeded-up playback in a hidden window, or pieces streamed side by side.
 * Every frame goes through AnalyzeFrameAsync, where one ModelState per model tracks objects and
 * keeps an open record per track until CloseRecord stores it. The events counter is shared by
 * concurrent pieces and raised with Interlocked, and Used, Card and Trials tell afterwards how the
 * run went.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Recovery;
using Attendance;
using CaltaRio.App;
using CaltaRio.Core;
using Core;
using Localization;
using Playback;
using Support;

namespace App.Charting;

internal sealed partial class ClipAnalyzer
{
	/// <summary>
	/// Gives the localized name of a way for progress text; a value outside the enum falls back to
	/// ToString.
	/// </summary>
	public static string DescribeWay(Way way)
	{
		return way switch
		{
			Way.Auto => StringTable.Mj(),
			Way.KeyFrames => StringTable.MK(),
			Way.Download => StringTable.Mk(),
			Way.FastPlay => StringTable.ML(),
			Way.Parallel => StringTable.Ml(),
			_ => way.ToString(), 
		};
	}

	public sealed record class ProgressReport(string Text, double Fraction, int Events, DateTimeOffset? At = null);

	private sealed partial class ModelState
	{
		/// <summary>
		/// One open track of one model: when it was first and last seen, its class and kind, and
		/// the picture file kept for it; it becomes one stored event when closed.
		/// </summary>
		public sealed class FrameRecord
		{
			/// <summary>
			/// The tracker's track id, also the key in frameRecords.
			/// </summary>
			public int Frame;

			public DateTime start;

			public DateTime end;

			public DateTime? recorded;

			/// <summary>
			/// The highest detection score seen over the track's life, not the latest one.
			/// </summary>
			public double score;

			public int classId;

			/// <summary>
			/// File of the best picture so far; when a better frame comes, the new file replaces it
			/// and the older file is deleted.
			/// </summary>
			public string path;

			public string folder;

			public string summary;

			public string note;

			public string tag;

			/// <summary>
			/// Gathers plate text, attributes and picture quality over the frames of this track.
			/// </summary>
			public readonly TrackLooks looks = new TrackLooks();
		}

		public readonly AiModel model;

		public readonly string displayName;

		/// <summary>
		/// A state whose dryAt is DateTime.MaxValue is a trial: tracks are followed but no picture
		/// is saved and nothing is stored or counted.
		/// </summary>
		public bool Dry => dryAt == DateTime.MaxValue;

		public readonly Dictionary<string, DateTime> lastSeenByName;

		public readonly Dictionary<int, DateTime> startTimesByIndex;

		public readonly Dictionary<int, DateTime> endTimesByIndex;

		public readonly DetectionUtil.ExpiringCache filter;

		public readonly UsageTracker detector;

		/// <summary>What the channel's rules keep between frames (001's AlertEngine).</summary>
		public readonly StateTracker rules;

		/// <summary>
		/// Open records keyed by track id; a record leaves when its track is no longer tracked or
		/// the run or piece ends.
		/// </summary>
		public readonly Dictionary<int, FrameRecord> frameRecords;

		/// <summary>
		/// Records starting before this time, and alerts raised before it, are not stored. Serial
		/// runs leave it at DateTime.MinValue so everything counts; parallel pieces set it to the
		/// piece start, and trials to MaxValue.
		/// </summary>
		public DateTime dryAt;

		/// <summary>
		/// Every serial run, piece and trial builds fresh states, so trackers, rule state and open
		/// records never carry between them.
		/// </summary>
		public ModelState(AiModel model)
		{
			this.model = model;
			displayName = model.ToString();
			lastSeenByName = new Dictionary<string, DateTime>();
			startTimesByIndex = new Dictionary<int, DateTime>();
			endTimesByIndex = new Dictionary<int, DateTime>();
			filter = new DetectionUtil.ExpiringCache();
			detector = new UsageTracker();
			rules = new StateTracker();
			frameRecords = new Dictionary<int, FrameRecord>();
		}

		/// <summary>
		/// Returns the summary of the open record with that track id, or the string table fallback
		/// when there is none.
		/// </summary>
		public string LabelFor(int frame)
		{
			if (!frameRecords.TryGetValue(frame, out var value))
			{
				return StringTable.StringAt2();
			}
			return value.summary;
		}
	}

	/// <summary>
	/// Auto is never used as such; AnalyzeAsync turns it into one of the other four before any
	/// frame is read.
	/// </summary>
	public enum Way
	{
		Auto = 0,
		KeyFrames = 1,
		Download = 2,
		FastPlay = 3,
		Parallel = 4
	}

	public const int MaxRetries = 3;

	private readonly CameraConfig camera;

	private readonly int channel;

	private readonly string cameraName;

	private readonly Func<Window> ownerProvider;

	/// <summary>
	/// Count of stored events; raised with Interlocked because parallel pieces close records at the
	/// same time.
	/// </summary>
	private int events;

	private Way used;

	private bool keptEarlier;

	/// <summary>
	/// Set through SetCard by the frame stream while it runs; Decoder reads it.
	/// </summary>
	private bool card;

	/// <summary>
	/// One entry per trial way that finished: (way, video seconds per wall second, frames per video
	/// second).
	/// </summary>
	private IReadOnlyList<(Way, double, double)> trials;

	/// <summary>The channel's analytics settings (score, rules, plates, person attributes), read when a run starts.</summary>
	private AnalyticsConfig analytics = new AnalyticsConfig();

	public int Events => events;

	public ClipAnalyzer(CameraConfig camera, int channel, string cameraName, Func<Window> ownerProvider)
	{
		this.camera = camera;
		this.channel = channel;
		this.cameraName = cameraName;
		this.ownerProvider = ownerProvider;
	}

	/// <summary>The settings the analysis reads its frame rate from.</summary>
	private static UserSettings.SettingsValues CurrentSettings => UserSettings.Current;

	/// <summary>
	/// Analyses the recordings of the range with the chosen AI models (those whose files are
	/// missing are skipped; with none left the missing file is reported); one analysis runs at a
	/// time. False when the range holds no recording.
	/// </summary>
	public async Task<bool> RunAsync(DateTimeOffset from, DateTimeOffset to, Way way, Action<string, double, DateTimeOffset?> onProgress, CancellationToken cancellation)
	{
		(AiModel, ObjectDetector)[] models = AiModelHelper.Default.Select(model => (model, ObjectDetector.GetOrLoad(model))).Where(pair => pair.Item2 != null).ToArray();
		// A model whose detector could not be loaded is dropped; only when none is left does the
		// run fail, naming the first default model's file.
		if (models.Length == 0)
		{
			throw new FileNotFoundException(null, ObjectDetector.GetModelPath(AiModelHelper.Default[0]));
		}
		// RunGate is static, so analyses from every ClipAnalyzer wait on one another; the wait
		// itself can be cancelled.
		await RunGate.WaitAsync(cancellation);
		try
		{
			// Settings are read after the gate, once per run, so a change made between runs takes
			// effect on the next one.
			analytics = RuleEditor.Normalize(new ResultStore(StoragePaths.Data).Get(camera.Id, channel));
			return await AnalyzeAsync(from, to, way, models, onProgress, cancellation);
		}
		finally
		{
			// Released in finally so a failed or cancelled run does not block later runs.
			RunGate.Release();
		}
	}

	/// <summary>
	/// One frame: each model looks at it and its tracker follows the objects; a new object opens a
	/// record, a seen one extends its record, and the record of an object no longer tracked is
	/// closed and stored. Outside a trial and the pre-roll, each object's looks gather its plate
	/// and colours, the frame becomes its picture when the quality scorer rates it best, and what
	/// the channel's rules raise is stored with its rule and counted.
	/// </summary>
	private async Task AnalyzeFrameAsync(byte[] jpeg, DateTimeOffset time, (AiModel, ObjectDetector)[] models, ModelState[] states, CancellationToken cancellation)
	{
		// The frame is decoded once and the same image goes to every model.
		BitmapSource image = ImageOps.DecodeImage(jpeg);
		DateTime at = time.LocalDateTime;
		for (int i = 0; i < models.Length; i++)
		{
			ModelState state = states[i];
			DetectionResult result = await models[i].Item2.DetectAsync(image, analytics.SureScore, cancellation);
			// Each track the tracker returns for this frame either extends its open record or
			// opens a new one keyed by its id.
			foreach (Track track in state.detector.Update(result.Detections, at))
			{
				string kind = track.Detection.Kind;
				state.lastSeenByName[kind] = at;
				if (state.frameRecords.TryGetValue(track.Id, out ModelState.FrameRecord record))
				{
					record.end = at;
					record.score = Math.Max(record.score, track.Detection.Score);
				}
				else
				{
					state.frameRecords[track.Id] = record = new ModelState.FrameRecord
					{
						Frame = track.Id,
						start = at,
						end = at,
						score = track.Detection.Score,
						classId = track.ClassId,
						tag = kind,
						summary = kind,
					};
				}
				// Trial states and records begun in a piece's pre-roll still track, but skip
				// picture saving and looks, so no files are written for them.
				if (state.Dry || record.start < state.dryAt)
				{
					continue;
				}
				// A picture is saved only when the quality scorer rates this frame above the kept
				// one, and the older file is then deleted so each record keeps one file.
				if (await record.looks.IsBetterPictureAsync(image, track.Detection, cancellation))
				{
					string earlier = record.path;
					record.path = SaveFrame(jpeg, kind, at);
					if (earlier != null && earlier != record.path)
					{
						System.IO.File.Delete(earlier);
					}
				}
				await record.looks.AddAsync(image, track.Detection, analytics, cancellation);
			}
			// Rules are evaluated over all current tracks of this model, carrying their state in
			// state.rules between frames.
			foreach (AlertEvent alert in AlertEngine.Evaluate(analytics, state.detector.Tracks, at, state.rules))
			{
				// Alerts use the frame time against dryAt: in a piece starting at 10:02:00, an
				// alert at 10:01:55 in the pre-roll is not stored.
				if (!state.Dry && at >= state.dryAt)
				{
					DetectionStore.Enqueue(alert.ToDetection(analytics, camera.Id, cameraName, channel, state.displayName, Detection2.RecordingSourceName) with { Seen = false });
					Interlocked.Increment(ref events);
				}
			}
			// Records whose track id has left the tracker are closed after the rules ran; ToArray
			// copies the pairs because CloseRecord removes from the dictionary inside the loop.
			HashSet<int> tracked = state.detector.Tracks.Select(track => track.Id).ToHashSet();
			foreach (var (key, record) in state.frameRecords.Where(pair => !tracked.Contains(pair.Key)).ToArray())
			{
				CloseRecord(state, key, record);
			}
		}
	}

	/// <summary>The detection store the events go to; analysis ends by waiting until its queue is written.</summary>
	private static EventStore DetectionStore => EventStore.Open2(StoragePaths.Data);

	/// <summary>
	/// Ends one open record: it is stored as a recording event and counted, unless the state is a
	/// trial (Dry) or the record began before the piece's own start (pre-roll).
	/// </summary>
	private void CloseRecord(ModelState state, int key, ModelState.FrameRecord record)
	{
		// Removed first, so records that are not stored still leave the open set.
		state.frameRecords.Remove(key);
		if (state.Dry || record.start < state.dryAt)
		{
			return;
		}
		// InView is the seconds between first and last sighting: start 10:00:03 and end 10:00:41
		// give 38. A null tag, summary or path falls back to the string table value.
		DetectionStore.Enqueue(new Detection2(record.start, camera.Id, cameraName, channel, record.tag ?? StringTable.StringAt2(), record.summary ?? StringTable.StringAt2(), record.path ?? StringTable.StringAt2(),
			ClassId: record.classId, Score: record.score, TrackId: key, Model: state.displayName, Plate: record.looks.PlateText, Attributes: record.looks.Attributes, InView: (record.end - record.start).TotalSeconds, Source: Detection2.RecordingSourceName) { Seen = false });
		Interlocked.Increment(ref events);
	}

	public Way Used
	{
		get
		{
			return used;
		}
		private set
		{
			used = value;
		}
	}

	public bool KeptEarlier
	{
		get
		{
			return keptEarlier;
		}
		private set
		{
			keptEarlier = value;
		}
	}

	/// <summary>
	/// Drives one run: gets the spans, picks the way, feeds frames, closes what is left open and
	/// waits for the store to be written.
	/// </summary>
	private async Task<bool> AnalyzeAsync(DateTimeOffset from, DateTimeOffset to, Way way, (AiModel, ObjectDetector)[] models, Action<string, double, DateTimeOffset?> onProgress, CancellationToken cancellation)
	{
		DateTimeOffset lastReported = default;
		double accumulated = 0.0;
		double total = 0.0;

		// Reports serial progress, ignoring times not after the last one reported. With spans of
		// 600 s and 300 s, a frame 150 s into the second gives (600 + 150) / 900, about 0.83.
		void ReportSpan(DateTimeOffset at, DateTimeOffset spanStart)
		{
			if (at <= lastReported)
			{
				return;
			}
			lastReported = at;
			onProgress($"{StringTable.aQh()}{at.LocalDateTime.ToString(StringTable.od())}{StringTable.StringAt11()}{DescribeWay(Used)}", (accumulated + (at - spanStart).TotalSeconds) / total, at);
		}

		onProgress(StringTable.StringAt2(), 0.0, null);
		List<(DateTimeOffset, DateTimeOffset)> spans = await GetSpansAsync(from, to, cancellation);
		// The total counts recorded seconds only, so gaps in the range without recording do not
		// count.
		total = spans.Sum(s => (s.Item2 - s.Item1).TotalSeconds);
		// With no recording, progress is set finished and false returned before any way is chosen.
		if (total <= 0.0)
		{
			onProgress(StringTable.aQO(), 1.0, null);
			return false;
		}
		ModelState[] states = models.Select(p => new ModelState(p.Item1)).ToArray();
		accumulated = 0.0;
		// MinValue lets the first frame always be reported.
		lastReported = DateTimeOffset.MinValue;
		Way chosen;
		if (way != Way.Auto)
		{
			chosen = way;
		}
		else if (total <= 4.0 * TrialWindow.TotalSeconds)
		{
			// Ranges of at most four trial windows, 240 s, are not trialled: full frames when
			// every model runs on GPU, key frames otherwise.
			chosen = models.All(m => m.Item2.OnGpu) ? Way.Download : Way.KeyFrames;
		}
		else
		{
			// Longer ranges run each way on the first minute and use what TrialWaysAsync picks.
			chosen = await TrialWaysAsync(spans, models, cancellation, onProgress);
		}
		Used = chosen;
		CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.StringAt355(), camera.Id, null, $"{StringTable.StringAt58()}{channel}{StringTable.EN()}{Used}");
		// Parallel pieces make their own states and close their records themselves, so the states
		// built above serve only the serial branch.
		if (Used == Way.Parallel)
		{
			object gate = new object();
			DateTimeOffset latest = DateTimeOffset.MinValue;
			// Piece callbacks come from several threads; the lock keeps accumulated and latest
			// consistent, and latest only moves forward so the shown time never goes back.
			await RunPiecesAsync(spans, ParallelStep, models, false, delegate(double seconds, DateTimeOffset at)
			{
				lock (gate)
				{
					accumulated += seconds;
					if (at > latest)
					{
						latest = at;
					}
				}
				onProgress(string.Concat(3.ToString(), StringTable.aQI(), latest.LocalDateTime.ToString(StringTable.od()), StringTable.StringAt11(), DescribeWay(Used)), accumulated / total, latest);
			}, cancellation);
		}
		else
		{
			// Spans run one after another on the same states, so a track can continue across a
			// span boundary.
			foreach (var (spanStart, spanEnd) in spans)
			{
				cancellation.ThrowIfCancellationRequested();
				if (Used == Way.FastPlay)
				{
					await PlayThroughAsync(spanStart, spanEnd, models, states, t => ReportSpan(t, spanStart), cancellation);
				}
				else
				{
					await ScanStreamAsync(spanStart, spanEnd, Used == Way.KeyFrames, models, states, t => ReportSpan(t, spanStart), cancellation);
				}
				// Added after each span so ReportSpan starts the next span from the right base.
				accumulated += (spanEnd - spanStart).TotalSeconds;
			}
			// Tracks still open at the end of the last span are closed and stored here.
			foreach (ModelState state in states)
			{
				foreach (var (key, record) in state.frameRecords.ToArray())
				{
					CloseRecord(state, key, record);
				}
			}
		}
		// Waits until the store has written its queue, so the events are on disk before the final
		// audit and progress.
		DetectionStore.WaitForFlush(default(TimeSpan?));
		CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.aQo(), camera.Id, null, $"{StringTable.StringAt58()}{channel}{StringTable.EN()}{Events}");
		onProgress(string.Concat(StringTable.aQP(), Events.ToString(StringTable.Kl(), global::D.NumberFormatHolder.Provider), StringTable.PZ(), DescribeWay(Used)), 1.0, null);
		return true;
	}

	private async Task<List<(DateTimeOffset, DateTimeOffset)>> GetSpansAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellation)
	{
		// The recorded spans in the range are split so none is longer than MaxSpan.
		return RecordingSource.SplitSpans(await RecordingSource.GetRecordingSpans(camera, channel, from, to, cancellation), MaxSpan);
	}

	private bool MakersPlayer => RecordingSource.IsRemoteTransport(camera);

	private async Task ScanStreamAsync(DateTimeOffset from, DateTimeOffset to, bool keyFramesOnly, (AiModel, ObjectDetector)[] models, ModelState[] states, Action<DateTimeOffset> onFrame, CancellationToken cancellation)
	{
		// The number of frames analysed per second comes from the user settings.
		int rate = UsageMonitor.LooksPerSecond(CurrentSettings);
		// keyFramesOnly asks the source for key frames only; SetCard is handed over so the stream
		// can set Card.
		await foreach (var (time, jpeg) in RecordingSource.StreamFrames(camera, channel, from, to, rate, keyFramesOnly, SetCard, cancellation))
		{
			// Each frame is fully analysed before the next one is taken from the stream.
			await AnalyzeFrameAsync(jpeg, time, models, states, cancellation);
			onFrame(time);
		}
	}

	public bool Card
	{
		get
		{
			return card;
		}
		private set
		{
			card = value;
		}
	}

	/// <summary>
	/// Names the frame source used: one value for fast playback, otherwise chosen by remote
	/// transport and Card.
	/// </summary>
	public string Decoder
	{
		get
		{
			if (Used != Way.FastPlay)
			{
				if (!MakersPlayer)
				{
					return StringTable.MM();
				}
				if (!Card)
				{
					return StringTable.Mm();
				}
				return StringTable.MN();
			}
			return StringTable.Mn();
		}
	}

	public IReadOnlyList<(Way, double, double)> Trials
	{
		get
		{
			return trials;
		}
		private set
		{
			trials = value;
		}
	}

	public static readonly TimeSpan MaxSpan = TimeSpan.FromMinutes(10.0);

	/// <summary>
	/// Length of the trial run; four of them also set the 240 s limit under which Auto skips
	/// trials.
	/// </summary>
	public static readonly TimeSpan TrialWindow = TimeSpan.FromMinutes(1.0);

	public static readonly TimeSpan ParallelStep = TimeSpan.FromMinutes(2.0);

	/// <summary>
	/// How far before a non-first piece's start its scan begins, so its tracker already knows
	/// objects crossing into the piece.
	/// </summary>
	public static readonly TimeSpan PreRoll = TimeSpan.FromSeconds(10.0);

	private static readonly SemaphoreSlim RunGate = new SemaphoreSlim(1, 1);

	private static readonly TimeSpan ShortWait = TimeSpan.FromSeconds(10.0);

	/// <summary>
	/// Writes the picture into the day's folder under a unique name built from camera, label and
	/// time.
	/// </summary>
	private string SaveFrame(byte[] jpeg, string label, DateTime at)
	{
		try
		{
			string path = ClipNaming.GetUniquePath(StoragePaths.DayFolder(at), ClipNaming.BuildRecordingFileName(cameraName, label, at, StringTable.MQ()));
			// Bytes starting with the JPEG start-of-image marker are written as they are; anything
			// else is decoded and re-encoded as JPEG at quality 85.
			if (jpeg.Length > 2 && jpeg[0] == byte.MaxValue && jpeg[1] == 216)
			{
				System.IO.File.WriteAllBytes(path, jpeg);
			}
			else
			{
				JpegBitmapEncoder jpegBitmapEncoder = new JpegBitmapEncoder
				{
					QualityLevel = 85
				};
				jpegBitmapEncoder.Frames.Add(BitmapFrame.Create(ImageOps.DecodeImage(jpeg)));
				using FileStream stream = System.IO.File.Create(path);
				jpegBitmapEncoder.Save(stream);
			}
			return path;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is InvalidOperationException || ex is ArgumentException)
		{
			// On a file or encoding failure the error type is audited and the fallback string
			// returned instead of a path, so the analysis goes on.
			CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.MR(), camera.Id, ex.GetType().Name);
			return StringTable.StringAt2();
		}
	}

	/// <summary>
	/// Cuts every span into pieces of step length and scans them concurrently, each piece with its
	/// own states.
	/// </summary>
	private Task RunPiecesAsync(List<(DateTimeOffset, DateTimeOffset)> spans, TimeSpan step, (AiModel, ObjectDetector)[] models, bool dryRun, Action<double, DateTimeOffset> onProgress, CancellationToken cancellation)
	{
		// One piece at a time for LAN cameras, up to three at once otherwise.
		int num = ((camera.Transport == CameraTransport.Lan) ? 1 : 3);
		List<(DateTimeOffset, DateTimeOffset, bool)> list = new List<(DateTimeOffset, DateTimeOffset, bool)>();
		foreach (var item in spans)
		{
			DateTimeOffset spanStart = item.Item1;
			DateTimeOffset spanEnd = item.Item2;
			DateTimeOffset pieceStart = spanStart;
			while (pieceStart < spanEnd)
			{
				DateTimeOffset pieceEnd = pieceStart + step;
				// The last piece is cut at the span end; the flag marks a span's first piece. A 5
				// min span with a 2 min step gives 0–2 (first), 2–4 and 4–5.
				list.Add((pieceStart, ((pieceEnd >= spanEnd) ? spanEnd : pieceEnd), pieceStart == spanStart));
				pieceStart = pieceEnd;
			}
		}
		return Parallel.ForEachAsync(list, new ParallelOptions
		{
			MaxDegreeOfParallelism = num,
			CancellationToken = cancellation
		}, async ((DateTimeOffset Start, DateTimeOffset End, bool First) piece, CancellationToken ct) =>
		{
			// dryAt at the piece start makes records and alerts begun in the pre-roll skipped;
			// dryRun uses MaxValue so nothing at all is stored.
			ModelState[] states = models.Select((m) => new ModelState(m.Item1)
			{
				dryAt = (dryRun ? DateTime.MaxValue : piece.Start.LocalDateTime)
			}).ToArray();
			DateTimeOffset scanFrom = (piece.First ? piece.Start : (piece.Start - PreRoll));
			DateTimeOffset lastTick = piece.Start;
			await ScanStreamAsync(scanFrom, piece.End, false, models, states, delegate(DateTimeOffset t)
			{
				// Pre-roll frames report nothing; after that each call passes the seconds since
				// the last tick.
				if (t < piece.Start)
				{
					return;
				}
				double seconds = (t - lastTick).TotalSeconds;
				lastTick = t;
				if (seconds > 0.0)
				{
					onProgress(seconds, t);
				}
			}, ct);
			// An object crossing into the next piece is stored by this one, because the next piece
			// first sees it in its pre-roll and skips it.
			foreach (ModelState state in states)
			{
				foreach (var (key, record) in state.frameRecords.ToArray())
				{
					CloseRecord(state, key, record);
				}
			}
			// Adds the time from the last frame to the piece end, so a piece's reported seconds
			// sum to its length even when frames stop early.
			onProgress(Math.Max(0.0, (piece.End - lastTick).TotalSeconds), piece.End);
		});
	}

	/// <summary>
	/// Plays the range in a hidden tile, speeded up, and analyses preview captures as the playback
	/// clock moves.
	/// </summary>
	private async Task PlayThroughAsync(DateTimeOffset from, DateTimeOffset to, (AiModel, ObjectDetector)[] models, ModelState[] states, Action<DateTimeOffset> onFrame, CancellationToken cancellation)
	{
		(Window window, CameraTile tile) = await Application.Current.Dispatcher.InvokeAsync(CreateHiddenWindow);
		try
		{
			await OnUiAsync(() => tile.StartPlaybackAsync(camera, channel, from, to, null, cameraName));
			await WarmUpAsync(tile);
			DateTimeOffset last = DateTimeOffset.MinValue;
			DateTime lastFrameAt = DateTime.UtcNow;
			Queue<DateTimeOffset> queue = new Queue<DateTimeOffset>();
			int slowdowns = 0;
			while (!cancellation.IsCancellationRequested)
			{
				byte[] bytes = await OnUiAsync<byte[]>(() => tile.CapturePreviewAsync(cancellation));
				DateTimeOffset time = OnUi<DateTimeOffset>(() => tile.PlaybackClock);
				// A missing capture, or a clock not past the last analysed frame, is not analysed;
				// after 20 s with no new frame the loop ends.
				if (bytes == null || !(time > last))
				{
					if (DateTime.UtcNow - lastFrameAt > TimeSpan.FromSeconds(20.0))
					{
						break;
					}
					await Task.Delay(100, cancellation);
					continue;
				}
				// Reaching the range end stops the loop without analysing that frame.
				if (time >= to)
				{
					break;
				}
				last = time;
				lastFrameAt = DateTime.UtcNow;
				await AnalyzeFrameAsync(bytes, time, models, states, cancellation);
				onFrame(time);
				queue.Enqueue(time);
				if (queue.Count > 8)
				{
					queue.Dequeue();
				}
				// The last 8 frame times span 7 intervals. If they average over 1.1 s, playback is
				// slowed down a step. The slow-down steps are capped at 6, and the cap is also set
				// after a step fails.
				if (queue.Count != 8 || slowdowns >= 6)
				{
					continue;
				}
				// Eight times 8.4 s apart first to last average 1.2 s per interval, above 1.1, so
				// one step slower is asked; clearing the queue makes the next check wait for eight
				// new frames.
				TimeSpan timeSpan = queue.Last() - queue.Peek();
				if (!(timeSpan.TotalSeconds / 7.0 > 1.1))
				{
					continue;
				}
				try
				{
					await OnUiAsync(tile.SlowerAsync);
					slowdowns++;
					queue.Clear();
				}
				catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException)
				{
					slowdowns = 6;
				}
			}
		}
		finally
		{
			// Cleanup runs on the UI thread even on cancel or error; a failed disconnect is
			// ignored, except out-of-memory, so the window still closes.
			await OnUiAsync(async () =>
			{
				try
				{
					await tile.DisconnectAsync();
				}
				catch (Exception ex) when (!(ex is OutOfMemoryException))
				{
				}
				window.Close();
			});
		}
	}

	/// <summary>
	/// Runs an async action on the dispatcher; Unwrap makes the returned task finish when the
	/// action's own task does, not when it starts.
	/// </summary>
	private static Task OnUiAsync(Func<Task> action)
	{
		return Application.Current.Dispatcher.InvokeAsync(action).Task.Unwrap();
	}

	private static Task<T> OnUiAsync<T>(Func<Task<T>> action)
	{
		return Application.Current.Dispatcher.InvokeAsync(action).Task.Unwrap();
	}

	private void SetCard(bool value)
	{
		Card = value;
	}

	/// <summary>
	/// Blocks the caller until the dispatcher has run the function.
	/// </summary>
	private static T OnUi<T>(Func<T> action)
	{
		return Application.Current.Dispatcher.Invoke(action);
	}

	private static async Task WarmUpAsync(CameraTile tile)
	{
		// Up to five speed-up steps are made, stopping at the first one that throws.
		for (int i = 0; i < 5; i++)
		{
			try
			{
				await OnUiAsync(tile.FasterAsync);
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is NotSupportedException)
			{
				break;
			}
		}
	}

	/// <summary>
	/// Must run on the dispatcher; the window is shown far off screen, without taskbar entry or
	/// activation, so the tile plays out of the user's sight.
	/// </summary>
	private (Window, CameraTile) CreateHiddenWindow()
	{
		CameraTile tile = new CameraTile(-1);
		Window window = new Window
		{
			Width = 640.0,
			Height = 400.0,
			Left = -32000.0,
			Top = -32000.0,
			ShowInTaskbar = false,
			ShowActivated = false,
			WindowStyle = WindowStyle.None,
			ResizeMode = ResizeMode.NoResize,
			Content = tile,
			Owner = ownerProvider(),
			Title = StringTable.MO()
		};
		window.Show();
		return (window, tile);
	}

	/// <summary>
	/// Runs each non-auto way dry over the same trial window and picks one.
	/// </summary>
	private async Task<Way> TrialWaysAsync(List<(DateTimeOffset, DateTimeOffset)> spans, (AiModel, ObjectDetector)[] models, CancellationToken cancellation, Action<string, double, DateTimeOffset?> onProgress)
	{
		DateTimeOffset trialStart = spans[0].Item1;
		// The window is the first TrialWindow of the first span, or the whole first span if that
		// is shorter.
		DateTimeOffset trialEnd = ((spans[0].Item2 - trialStart > TrialWindow) ? (trialStart + TrialWindow) : spans[0].Item2);
		TimeSpan timeSpan = trialEnd - trialStart;
		double seconds = timeSpan.TotalSeconds;
		List<(Way, double, double)> results = new List<(Way, double, double)>();
		Way[] ways = new Way[4]
		{
			Way.KeyFrames,
			Way.Download,
			Way.Parallel,
			Way.FastPlay
		};
		for (int i = 0; i < ways.Length; i++)
		{
			Way way = ways[i];
			int frames = 0;
			onProgress(StringTable.aQJ() + DescribeWay(way), 0.0, null);
			ModelState[] states = models.Select((m) => new ModelState(m.Item1)
			{
				dryAt = DateTime.MaxValue
			}).ToArray();
			Stopwatch stopwatch = Stopwatch.StartNew();
			try
			{
				using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
				// Each way gets at most three minutes; a timeout or other failure, apart from
				// out-of-memory, is audited and the way left out, while a cancel of the whole run
				// propagates.
				cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3.0));
				CancellationToken token = cancellationTokenSource.Token;
				if (way == Way.Parallel)
				{
					// The parallel trial splits the window into pieces of a third, rounded up: 60
					// s gives 20 s pieces.
					await RunPiecesAsync(new List<(DateTimeOffset, DateTimeOffset)>(1) { (trialStart, trialEnd) }, TimeSpan.FromSeconds(Math.Ceiling(seconds / 3.0)), models, true, delegate(double s, DateTimeOffset _)
					{
					}, token);
					// Parallel frames are not counted but estimated from the window length and the
					// analysis rate.
					frames = (int)(seconds * UsageMonitor.LooksPerSecond(CurrentSettings));
				}
				else if (way == Way.FastPlay)
				{
					await PlayThroughAsync(trialStart, trialEnd, models, states, delegate(DateTimeOffset t)
					{
						frames++;
					}, token);
				}
				else
				{
					await ScanStreamAsync(trialStart, trialEnd, way == Way.KeyFrames, models, states, delegate(DateTimeOffset t)
					{
						frames++;
					}, token);
				}
				// Speed is video seconds per wall second, with at least 0.1 s wall time; coverage
				// is frames per video second. 60 s analysed in 20 s with 54 frames gives 3.0 and
				// 0.9.
				results.Add((way, seconds / Math.Max(0.1, stopwatch.Elapsed.TotalSeconds), (double)frames / Math.Max(1.0, seconds)));
			}
			catch (Exception ex) when (!(ex is OutOfMemoryException) && !cancellation.IsCancellationRequested)
			{
				CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.aQj(), camera.Id, $"{way}{StringTable.EN()}{(global::d.ErrorFormatter.SafeMessage(ex))}");
			}
		}
		CaltaRio.App.App.Audit.Record(StringTable.Mq(), StringTable.aQK(), camera.Id, null, string.Join(StringTable.aQk(), results.Select((r) => string.Concat(r.Item1.ToString(), StringTable.EN(), r.Item2.ToString(StringTable.Lj(), CultureInfo.InvariantCulture), StringTable.aQg(), r.Item3.ToString(StringTable.Lj(), CultureInfo.InvariantCulture), StringTable.aQH()))));
		Trials = results;
		// The fastest way with coverage of at least 0.9 wins; if none qualifies, FirstOrDefault
		// yields a zero speed and the check below fails.
		var best = results.Where((r) => r.Item3 >= 0.9).OrderByDescending((r) => r.Item2).FirstOrDefault();
		if (best.Item2 > 0.0)
		{
			return best.Item1;
		}
		if (results.Count > 0)
		{
			// Otherwise the way with the highest coverage wins, whatever its speed.
			return results.OrderByDescending((r) => r.Item3).First().Item1;
		}
		// Reached only when every way failed.
		throw new InvalidOperationException(StringTable.aQL());
	}
}
