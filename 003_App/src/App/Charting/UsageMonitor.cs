using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Licensing;
using Attendance;
using CaltaRio.App;
using CaltaRio.Core;
using Core;
using Playback;

namespace App.Charting;

/// <summary>
/// Watches the live tiles: a few times a second (the looks-per-second setting) each tile of a
/// known camera gives a frame (its own picture, else one taken from the camera's stream), the
/// default model looks at it with the channel's score, and each object that appears is stored as
/// an unseen event in the detection store, with its plate and colours as the channel's analytics
/// settings ask (<see cref="TrackLooks"/>); what the channel's rules raise (001's AlertEngine) is
/// stored with its rule, and with face attendance on, a confirmed person's face is stored as a
/// punch. Stop ends it.
/// </summary>
internal sealed class UsageMonitor
{
    /// <summary>Marks, in a track's Reported set (AlertEngine's rule keys, 0 and up), that its face punch is stored.</summary>
    private const int FacePunch = -1;

    private readonly Func<IReadOnlyList<CameraConfig>> getDevices;
    private readonly Func<IEnumerable<CameraTile>> getTiles;
    private readonly Func<CameraTile, (CameraConfig, int)?> findDevice;
    private readonly Func<CameraConfig, int, string> buildStreamUrl;
    private readonly Action<string> report;
    private readonly Dictionary<(Guid, int), (UsageTracker Tracker, StateTracker State, IdentityConfirmer Faces)> trackers = new Dictionary<(Guid, int), (UsageTracker, StateTracker, IdentityConfirmer)>();
    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    public UsageMonitor(Func<IReadOnlyList<CameraConfig>> getDevices, Func<IEnumerable<CameraTile>> getTiles,
        Func<CameraTile, (CameraConfig, int)?> findDevice, Func<CameraConfig, int, string> buildStreamUrl, Action<string> report)
    {
        this.getDevices = getDevices;
        this.getTiles = getTiles;
        this.findDevice = findDevice;
        this.buildStreamUrl = buildStreamUrl;
        this.report = report;
        _ = RunAsync(stop.Token);
    }

    /// <summary>How many frames a second the analysis looks at, from the settings (1 to 30).</summary>
    public static int LooksPerSecond(UserSettings.SettingsValues settings) => Math.Clamp(settings.AiLooksPerSecond, 1, 30);

    public void Stop() => stop.Cancel();

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1.0 / LooksPerSecond(UserSettings.Current)), token);
                ObjectDetector detector = ObjectDetector.Shared;
                if (detector == null)
                {
                    report(MainWindow.DescribeException(new System.IO.FileNotFoundException(null, ObjectDetector.GetModelPath(AiModelHelper.Default[0]))));
                    return;
                }
                HashSet<Guid> known = getDevices().Select(camera => camera.Id).ToHashSet();
                foreach (CameraTile tile in getTiles().ToArray())
                {
                    if (findDevice(tile) is not (CameraConfig camera, int channel) || !known.Contains(camera.Id))
                    {
                        continue;
                    }
                    try
                    {
                        await LookAsync(detector, tile, camera, channel, token);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        report(MainWindow.DescribeException(ex));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task LookAsync(ObjectDetector detector, CameraTile tile, CameraConfig camera, int channel, CancellationToken token)
    {
        byte[]? frame = await tile.CaptureSnapshotAsync(token)
            ?? await SnapshotService.CaptureFromStreamAsync(new Uri(buildStreamUrl(camera, channel)), token);
        BitmapSource image = ImageOps.DecodeImage(frame);
        AnalyticsConfig config = RuleEditor.Normalize(new ResultStore(StoragePaths.Data).Get(camera.Id, channel));
        DetectionResult result = await detector.DetectAsync(image, config.SureScore, token);
        DateTime now = DateTime.Now;
        if (!trackers.TryGetValue((camera.Id, channel), out var watch))
        {
            trackers[(camera.Id, channel)] = watch = (new UsageTracker(), new StateTracker(), new IdentityConfirmer());
        }
        EventStore store = EventStore.Open2(StoragePaths.Data);
        IReadOnlyList<Track> seen = watch.Tracker.Update(result.Detections, now);
        foreach (Track track in seen.Where(track => track.Hits == 1))
        {
            TrackLooks looks = new TrackLooks();
            await looks.AddAsync(image, track.Detection, config, token);
            store.Enqueue(new Detection2(now, camera.Id, camera.Name, channel, track.Detection.Kind, track.Detection.Kind, string.Empty,
                ClassId: track.ClassId, Score: track.Detection.Score, TrackId: track.Id, Model: detector.Model.ToString(),
                Plate: looks.PlateText, Attributes: looks.Attributes) { Seen = false });
        }
        foreach (AlertEvent alert in AlertEngine.Evaluate(config, watch.Tracker.Tracks, now, watch.State))
        {
            store.Enqueue(alert.ToDetection(config, camera.Id, camera.Name, channel, detector.Model.ToString()) with { Seen = false });
        }
        if (config.FaceAttendance)
        {
            await MatchFaceAsync(image, seen, watch.Faces, config, camera, channel, now, store, token);
        }
    }

    /// <summary>
    /// Face attendance: the clearest frontal face of the frame is matched against the enrolled
    /// people; once the same person is matched on the object tracked around the face often enough
    /// (IdentityConfirmer), one face-kind detection keyed as 001 keys it is stored for that track.
    /// A face outside the face kind's drawn areas, when it has any, is not counted.
    /// </summary>
    private static async Task MatchFaceAsync(BitmapSource image, IReadOnlyList<Track> seen, IdentityConfirmer faces, AnalyticsConfig config, CameraConfig camera, int channel, DateTime now, EventStore store, CancellationToken token)
    {
        ObjectDetector2 analyzer = ObjectDetector2.Shared ?? throw new System.IO.FileNotFoundException(null, ObjectDetector2.DetectorPath);
        ObjectDetector2.DetectionResult face = await analyzer.AnalyzeAsync(image, token);
        if (face == null || ProfileOps.FindBestMatch(face.Embedding, new FaceProfileStore(StoragePaths.Data).Load()) is not { } match)
        {
            return;
        }
        BoundingBox box = face.Face.Scale(image.PixelWidth, image.PixelHeight);
        Track? track = seen.FirstOrDefault(candidate => ColorClassifier.IsCenterInside(candidate.Detection.Box, box));
        if (track != null && RuleEditor.IsInsideAreas(config, RuleEditor.FaceKind, box.Foot) && faces.Confirm(track.Id, RecordFormatter.FormatKey(match.Person)) && track.Reported.Add(FacePunch))
        {
            faces.Forget(track.Id);
            store.Enqueue(RecordFormatter.ToDetection(match.Person, now, camera.Id, camera.Name, channel) with { Seen = false });
        }
    }
}
