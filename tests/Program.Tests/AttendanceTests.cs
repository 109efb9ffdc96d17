using Attendance;
using Core;
using Devices;
using Xunit;

namespace Program.Tests;

/// <summary>001 Attendance: attendance records, faces, detection, tracking, plates, reports. Kind keys come from the program's own tables.</summary>
public sealed class AttendanceTests
{
    static readonly WorkShift Day = new("D", "Day", new TimeOnly(8, 0), new TimeOnly(17, 0), 60, 5, 5, 30, 31);

    static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "att-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void DailyRecordsAndMonthlySummary_CountLateEarlyOvertimeAbsentLeaveAndHolidays()
    {
        // Mon 2 March 2026 .. Fri 6 March: full day late with overtime, half day, absent, paid leave, holiday (two names).
        var roster = new Employee([Day], "D", new Dictionary<string, string>(), [], [new NamedDay(new DateOnly(2026, 3, 6), "H"), new NamedDay(new DateOnly(2026, 3, 6), "H2")],
            [new AuditRecord("e01", new DateTime(2026, 3, 3, 8, 0, 0), "r", "admin", DateTime.Now), new AuditRecord("E01", new DateTime(2026, 3, 3, 12, 0, 0), "r", "admin", DateTime.Now)]);
        roster = roster.WithLeaveRange("E01", new DateOnly(2026, 3, 5), new DateOnly(2026, 3, 5), "leave", true, false, " n ");
        var cam = Guid.NewGuid();
        var profiles = new[] { new FaceProfile("1", "An", "E01", "Ops", DateTime.Now, DateTime.Now, []) };
        // Face punches as the live watch stores them (the person's key, code first).
        Detection2 Face(int h, int m) => RecordFormatter.ToDetection(profiles[0], new DateTime(2026, 3, 2, h, m, 0), cam, "Gate", 1);

        var days = AttendanceBuilder.BuildDailyRecords([Face(8, 7), Face(8, 7), Face(17, 40)], profiles, roster,
            new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 6), new DateTime(2026, 3, 7));

        Assert.Equal(5, days.Count);
        var (mon, tue, wed, thu, fri) = (days[0], days[1], days[2], days[3], days[4]);
        Assert.Equal((7, 0, 7.88, 0.67, 1.0, 3), (mon.LateMinutes, mon.EarlyMinutes, mon.WorkedHours, mon.OvertimeHours, mon.Credit, mon.Punches));
        Assert.Equal((0, 300, 4.0, 0.5, true), (tue.LateMinutes, tue.EarlyMinutes, tue.WorkedHours, tue.Credit, tue.Manual));
        Assert.Equal((0.0, false, 0), (wed.Credit, wed.Present, wed.Punches));
        Assert.Equal((1.0, 1.0), (thu.Credit, thu.Leave));
        Assert.Equal(1.0, fri.Credit);

        var month = Assert.Single(AttendanceBuilder.BuildMonthlySummaries(days, 2026, 3));
        Assert.Equal(("E01", "An", 3.5, 2), (month.Code, month.Name, month.Credits, month.DaysPresent));
        Assert.Equal((1, 7, 1, 300, 0.67), (month.LateTimes, month.LateMinutes, month.EarlyTimes, month.EarlyMinutes, month.OvertimeHours));
        Assert.Equal((1, 1.0, 1, 31), (month.Absent, month.Leave, month.Holidays, month.Symbols.Count));
    }

    [Fact]
    public void RosterEdits_AndRosterStoreRoundTrip()
    {
        var night = new WorkShift("N", "Night", new TimeOnly(22, 0), new TimeOnly(6, 0), 30, Days: 1 | 2);
        var roster = Employee.Default.WithShift(night).WithShiftAssigned(" e7 ", "N")
            .WithLeaveRange("E7", new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 8), "sick", false, false, "");
        Assert.Equal(TimeSpan.FromHours(8), night.Length);
        Assert.Equal("N", roster.FindShift("E7").Id);
        // The leave range keeps only the days the night shift runs (Mon, Tue).
        Assert.Equal([new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 3)], roster.Leaves.Select(l => l.Day));
        Assert.Throws<DeviceDiscovery.RosterException>(() => roster.RemoveShift(roster.DefaultShift));
        Assert.Throws<DeviceDiscovery.RosterException>(() => roster.WithShift(night with { BreakMinutes = 600 }));
        Assert.Empty(roster.RemoveShift("N").ShiftOf);

        var dir = TempDir();
        var store = new RosterStore(dir);
        Assert.Single(store.Load().Shifts);
        store.Save(roster);
        store.Save(roster);
        var back = store.Load();
        Assert.Equal(2, back.Shifts.Count);
        Assert.Equal("N", back.FindShift("e7").Id);
        Assert.Equal(2, back.Leaves.Count);
        Assert.Equal(2, Directory.GetFiles(dir).Length); // the file and its backup
    }

    [Fact]
    public void FaceGallery_UpsertAddFaceBestMatch_AndConfirmer()
    {
        var person = new FaceProfile("1", " An ", ProfileOps.NextAvailableCode([]), "Ops", DateTime.Now, DateTime.Now, []);
        var gallery = ProfileOps.UpsertProfile([], person);
        Assert.Equal(("An", "P01"), (gallery[0].Name, gallery[0].Code));
        Assert.Equal("P02", ProfileOps.NextAvailableCode(gallery));
        Assert.Throws<DeviceDiscovery.RosterException>(() => ProfileOps.UpsertProfile(gallery, person with { Id = "2", Code = "p01" }));
        Assert.Throws<DeviceDiscovery.RosterException>(() => ProfileOps.UpsertProfile(gallery, person with { Id = "2", ConsentAt = default }));

        var face = ProfileOps.AddFace(gallery[0], [1, 0, 0]);
        for (int i = 0; i < FaceProfile.MaxFaces + 3; i++) face = ProfileOps.AddFace(face, [1, 0.1f * i, 0]);
        Assert.Equal(FaceProfile.MaxFaces, face.Faces.Count);
        gallery = ProfileOps.UpsertProfile(gallery, face);
        var other = ProfileOps.UpsertProfile(gallery, new FaceProfile("2", "Binh", "P02", "", DateTime.Now, DateTime.Now, [[0, 0, 1]]));
        Assert.Equal(2, other.Count);

        var match = ProfileOps.FindBestMatch([0.1f, 0, 1], other);
        Assert.Equal("2", match!.Value.Person.Id);
        Assert.Null(ProfileOps.FindBestMatch([0, 1, 0], [other[1]]));
        Assert.Equal(1.0, FaceMatcher.CosineSimilarity([2, 0], [5, 0]), 6);

        var confirm = new IdentityConfirmer();
        Assert.False(confirm.Confirm(1, "2"));
        Assert.True(confirm.Confirm(1, "2"));
        Assert.False(confirm.Confirm(1, "1"));
    }

    [Fact]
    public void FaceDetector_DecodesStrideTensorsAndSuppressesOverlaps_AlignerGivesPlanarCrop()
    {
        // Two neighbouring cells of stride 8 fire on one face; one cell of stride 32 on another.
        var tensors = new Dictionary<string, float[]>();
        float[] Named(string name, int size) => tensors.TryGetValue(name, out var t) ? t : tensors[name] = new float[size];
        int call = 0;
        var faces = FaceDetector.Detect(name =>
        {
            int stride = FaceDetector.FeatureStrides[call++ / 4], cells = (640 / stride) * (640 / stride);
            var kind = call % 4; // 1 cls, 2 obj, 3 box, 0 keypoints
            var t = Named(name, kind == 3 ? cells * 4 : kind == 0 ? cells * 10 : cells);
            int hit = stride == 8 ? 10 * 80 + 10 : stride == 32 ? 5 * 20 + 5 : -1;
            if (hit < 0) return t;
            if (kind is 1 or 2) { t[hit] = 0.9f; if (stride == 8) t[hit + 1] = 0.8f; }
            if (kind == 3) { t[hit * 4 + 2] = 2; t[hit * 4 + 3] = 2; if (stride == 8) { t[(hit + 1) * 4 + 2] = 2; t[(hit + 1) * 4 + 3] = 2; } }
            return t;
        }, scale: 0.5);
        Assert.Equal(2, faces.Count);
        Assert.Equal(0.9, faces[0].Score, 5);
        Assert.Equal(160, faces[0].Left + faces[0].Width / 2, 6);
        Assert.Equal(160, faces[0].Top + faces[0].Height / 2, 6);
        Assert.Equal(8 * Math.Exp(2) / 0.5, faces[0].Width, 6);

        // The reference landmarks map onto themselves; the crop is 112x112 planar RGB.
        var m = FaceAligner.EstimateAffine(FaceAligner.ReferencePoints);
        Assert.Equal([1, 0, 0, 0, 1, 0], m.Select(v => Math.Round(v, 6)));
        var bgr = new byte[112 * 112 * 3];
        for (int i = 0; i < bgr.Length; i += 3) (bgr[i], bgr[i + 1], bgr[i + 2]) = (10, 20, 200);
        var planar = FaceAligner.ToPlanarRgbFloat(FaceAligner.WarpImage(bgr, 112, 112, m));
        Assert.Equal(3 * 112 * 112, planar.Length);
        Assert.True(planar[56 * 112 + 56] > planar[2 * 112 * 112 + 56 * 112 + 56]); // red plane before blue
    }

    [Fact]
    public void Detector_DecodesGridRows_AndSuppressesPerClass()
    {
        const int classes = 3, row = 5 + classes;
        int cells = 8 * 8 + 4 * 4 + 2 * 2; // input 64
        var output = new float[cells * row];
        void Cell(int cell, float obj, int cls, float logSize)
        {
            var o = cell * row;
            (output[o], output[o + 1], output[o + 2], output[o + 3], output[o + 4]) = (0.5f, 0.5f, logSize, logSize, obj);
            output[o + 5 + cls] = 1;
        }
        Cell(3 * 8 + 3, 0.9f, 0, 1f);   // stride 8, person
        Cell(3 * 8 + 4, 0.8f, 0, 1f);   // overlapping person, suppressed
        Cell(3 * 8 + 5, 0.7f, 2, 1f);   // car: another class survives the overlap
        Cell(64 + 1, 0.2f, 0, 0f);      // below the score
        var found = Detector.Decode(output, 64, classes, 1, 64, 64, 0.5);
        Assert.Equal([0, 2], found.Select(d => d.ClassId));
        Assert.Equal(0.9, found[0].Score, 5);
        Assert.Equal(28 / 64.0 - 8 * Math.E / 2 / 64, found[0].Box.X, 5);

        // Logit scores and centre boxes: sigmoid(2) passes 0.8, two overlapping boxes become one.
        var decoded = DetectionDecoder.DecodeDetections([2f, -3f, 1.9f, -3f, -5f, -5f], [0.5f, 0.5f, 0.2f, 0.2f, 0.51f, 0.5f, 0.2f, 0.2f, 0.1f, 0.1f, 0.1f, 0.1f], 3, 2, 0.8);
        Assert.Equal(0.8808, Assert.Single(decoded).Score, 3);
    }

    [Fact]
    public void Track_FollowsMotionStillnessAndCrouch()
    {
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
        var track = new Track(1, new Detection(0, 0.9, new BoundingBox(0.1, 0.1, 0.2, 0.4)), t0);
        track.Update(new Detection(0, 0.9, new BoundingBox(0.3, 0.1, 0.2, 0.4)), t0.AddSeconds(1));
        Assert.Equal(0.08, track.Vx, 6);
        Assert.Equal(new Point2D(0.2, 0.5), track.Previous);
        Assert.Equal(t0.AddSeconds(1), track.StillSince);
        // Shorter box at the same foot: low (crouching) from then on, still since the last move.
        track.Update(new Detection(0, 0.9, new BoundingBox(0.3, 0.2, 0.2, 0.3)), t0.AddSeconds(2));
        Assert.Equal(t0.AddSeconds(2), track.LowSince);
        Assert.Equal(t0.AddSeconds(1), track.StillSince);
        Assert.Equal(0.3 + 0.048 * 2, track.PredictBox(t0.AddSeconds(5)).X, 6);
        Assert.True(track.HadStrongRecentScore(0.5, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public void ColourAndPlateColour_ComeFromThePixels()
    {
        byte[] Fill(byte b, byte g, byte r, int n = 64) => [.. Enumerable.Range(0, n).SelectMany(_ => new[] { b, g, r })];
        string red = ColorClassifier.DominantColorName(Fill(20, 20, 220), 8, 8), blue = ColorClassifier.DominantColorName(Fill(220, 40, 20), 8, 8);
        Assert.NotEqual(red, blue);
        Assert.Equal(red, ColorClassifier.DominantColorName(Fill(30, 10, 180), 8, 8));

        Assert.Equal(CaltaRio.Core.PlateColor.Yellow, PlateClassifier.Classify(Fill(20, 200, 230)).Ground);
        var blueScheme = PlateClassifier.Classify(Fill(200, 60, 20));
        Assert.Equal((CaltaRio.Core.PlateColor.Blue, CaltaRio.Core.PlateColor.White), (blueScheme.Ground, blueScheme.Letters));
        Assert.False(PlateClassifier.Classify(Fill(128, 128, 128)).Known); // grey frame
        Assert.Equal(CaltaRio.Core.PlateColor.Yellow, PlateClassifier.MostCommonScheme([PlateScheme.Empty, PlateClassifier.Classify(Fill(20, 200, 230))]).Ground);
    }

    [Fact]
    public void PlateDecoder_ScoresRunsOverTheLogits()
    {
        const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-.";
        int classes = chars.Length + 1, steps = 24;
        var uniform = new float[steps * classes];
        var (text, score, _) = PlateDecoder.DecodeBestPlate(uniform, steps, classes, chars);
        Assert.True(double.IsFinite(score) && score < 0);
        Assert.InRange(text.Length, 1, steps);

        var blanks = Enumerable.Repeat(float.NegativeInfinity, steps * classes).ToArray();
        for (int s = 0; s < steps; s++) blanks[s * classes + classes - 1] = 0;
        Assert.Equal(double.NegativeInfinity, PlateDecoder.DecodeBestPlate(blanks, steps, classes, chars).bestProbability);
        Assert.Equal(CaltaRio.Core.PlateVehicle.Bike, PlateDecoder.ClassifyVehicle(3));
        Assert.Equal(CaltaRio.Core.PlateVehicle.Car, PlateDecoder.ClassifyVehicle(7));
    }
}
