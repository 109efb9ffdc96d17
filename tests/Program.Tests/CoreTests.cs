using System.Security.Cryptography;
using App.Patterns;
using Attendance;
using Core;
using Devices;
using Xunit;
using ReportBuilder = Attendance.ReportBuilder;

namespace Program.Tests;

/// <summary>001 analytics rules, rule editing, reports, crypto and roles. Rule kinds come from RuleEditor.CategoryPairs.</summary>
public sealed class CoreTests
{
    /// <summary>
    /// Rule kinds are taken by position in RuleEditor.CategoryPairs, so reordering that list
    /// changes which kind each of these properties names.
    /// </summary>
    static string Kind(int i) => RuleEditor.CategoryPairs[i].Kind;
    static string LineCross => Kind(0);
    static string Enter => Kind(2);
    static string Leave => Kind(3);
    static string Loiter => Kind(4);
    static string Crowd => Kind(6);
    static string Fire => Kind(9);

    static readonly Point2D[] Square = [new(0.4, 0.4), new(0.8, 0.4), new(0.8, 0.8), new(0.4, 0.8)];
    static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0);

    /// <summary>
    /// The box is 0.1 wide and 0.2 tall and placed so its bottom centre sits at (x, y). For
    /// example, Person(1, 0.6, 0.6, T0) gets the box (0.55, 0.4, 0.1, 0.2).
    /// </summary>
    static Track Person(int id, double x, double y, DateTime at) => new(id, new Detection(0, 0.9, new BoundingBox(x - 0.05, y - 0.2, 0.1, 0.2)), at);
    static void Move(Track track, double x, double y, DateTime at) => track.Update(new Detection(0, 0.9, new BoundingBox(x - 0.05, y - 0.2, 0.1, 0.2)), at);

    [Fact]
    public void AlertEngine_LineCrossing_ZoneEnterLeave_Loitering()
    {
        var config = RuleEditor.SetRulePoints(new AnalyticsConfig(), LineCross, 0, 0, [new(0.5, 0), new(0.5, 1)]);
        foreach (var kind in new[] { Enter, Leave, Loiter }) config = RuleEditor.SetRulePoints(config, kind, 0, 0, Square);
        var walker = Person(1, 0.2, 0.6, T0);
        var stayer = Person(2, 0.6, 0.6, T0);
        // On the first frame nothing is raised, even though the stayer already stands inside
        // Square; no earlier position exists to compare against.
        Assert.Empty(AlertEngine.Evaluate(config, [walker, stayer], T0));

        Move(walker, 0.6, 0.6, T0.AddSeconds(1));
        Move(stayer, 0.6, 0.6, T0.AddSeconds(1));
        var events = AlertEngine.Evaluate(config, [walker, stayer], T0.AddSeconds(1));
        // The walker goes from x 0.2 to 0.6, crossing the line at x = 0.5 and entering Square. The
        // stayer has not moved, so it raises nothing.
        Assert.Equal([(LineCross, 1), (Enter, 1)], events.Select(e => (e.Kind, e.TrackId)).ToHashSet());

        Move(walker, 0.9, 0.6, T0.AddSeconds(2));
        // The walker leaves Square at x 0.9, past its 0.8 edge. The stayer has now been inside for
        // 6 s.
        Move(stayer, 0.6, 0.6, T0.AddSeconds(6));
        events = AlertEngine.Evaluate(config, [walker, stayer], T0.AddSeconds(6));
        // The line is crossed once per track and key; the stayer loiters past the 5 s lower bound.
        Assert.Equal([(Leave, 1), (Loiter, 2)], events.Select(e => (e.Kind, e.TrackId)).ToHashSet());
        // One more second raises nothing again, so Leave and Loiter each fire once, not on every
        // frame.
        Assert.Empty(AlertEngine.Evaluate(config, [walker, stayer], T0.AddSeconds(7)));
    }

    [Fact]
    public void AlertEngine_CrowdAfterThreeSeconds_AndFlickeringFire()
    {
        var config = RuleEditor.SetRulePoints(new AnalyticsConfig(), Crowd, 0, 0, Square);
        var state = new StateTracker();
        Track[] people = [Person(1, 0.5, 0.6, T0), Person(2, 0.7, 0.7, T0), Person(3, 0.1, 0.1, T0)];
        // Two people are inside Square, at (0.5, 0.6) and (0.7, 0.7); the third, at (0.1, 0.1), is
        // outside. The crowd has to last before it counts.
        Assert.Empty(AlertEngine.Evaluate(config, people, T0, state));
        Assert.Empty(AlertEngine.Evaluate(config, people, T0.AddSeconds(2), state));
        // The alert comes at 3 s, not at 2 s.
        var crowd = Assert.Single(AlertEngine.Evaluate(config, people, T0.AddSeconds(3), state));
        // A crowd event belongs to no single person, so TrackId is -1 and Count holds how many are
        // inside.
        Assert.Equal((Crowd, 2, -1), (crowd.Kind, crowd.Count, crowd.TrackId));
        // A crowd that is still there a second later is not reported again.
        Assert.Empty(AlertEngine.Evaluate(config, people, T0.AddSeconds(4), state));

        // Fire: lit cells that change between frames but stay in one place.
        var fire = RuleEditor.SetRulePoints(new AnalyticsConfig(), Fire, 0, 0, Square);
        // The grid covers the whole frame with 4 by 4 cells, each 0.25 wide.
        var grid = new CellGrid(new BoundingBox(0, 0, 1, 1), 4, 4);
        state.Flames = [grid];
        var raised = new List<AlertEvent>();
        // Seven frames at 0.5 s steps, from 0 to 3 s.
        for (int i = 0; i <= 6; i++)
        {
            Array.Clear(grid.Cells);
            // Cell 1 and cell 5 light in turn while cells 0 and 4 stay lit. Together the four
            // cells form a 2 by 2 block.
            foreach (var cell in i % 2 == 0 ? new[] { 0, 1, 4 } : [0, 5, 4]) grid.Cells[cell] = true;
            raised.AddRange(AlertEngine.Evaluate(fire, [], T0.AddSeconds(i * 0.5), state));
        }
        var flame = Assert.Single(raised);
        Assert.Equal((Fire, 1.0), (flame.Kind, flame.Score));
        // The 2 by 2 block of 0.25 cells gives a box 0.5 wide.
        Assert.Equal(0.5, flame.Box.Width, 6);
        // A steady light never flickers, so it raises nothing.
        var lamp = new StateTracker { Flames = [grid] };
        // The grid keeps the last frame's cells (0, 1, 4) for every frame, and this state tracker
        // is new.
        for (int i = 0; i <= 6; i++) Assert.Empty(AlertEngine.Evaluate(fire, [], T0.AddSeconds(i * 0.5), lamp));
    }

    [Fact]
    public void RuleEditor_EditsSlots_AndGeometryTextRoundTrips()
    {
        var config = RuleEditor.SetRulePoints(new AnalyticsConfig(), LineCross, 0, 0, [new(0.1, 0.2), new(0.3, 0.4)]);
        config = RuleEditor.SetRuleValue(RuleEditor.SetLineName(config, LineCross, 0, " Gate "), Loiter, 1, 30);
        // Only drawn slots are listed, so the Loiter value alone adds no slot.
        var slot = Assert.Single(RuleEditor.ListActiveSlots(config));
        Assert.Equal((LineCross, 0, true, true), (slot.Kind, slot.Slot, slot.On, slot.Drawn));
        Assert.Equal("Gate", RuleEditor.DescribeSlot(config, slot));
        // Slot 0 is taken by the line, so the first free slot is 1.
        Assert.Equal(1, RuleEditor.FindFreeSlot(config, LineCross));
        Assert.Equal([0], config.GetRuleClasses(LineCross, 0));
        Assert.Equal(30, config.GetValue(Loiter, 1));
        Assert.Equal(5, config.GetValue(Loiter, 0)); // the kind's lower bound

        var label = GeometryText.FormatRuleLabel(config, LineCross, 0);
        var shape = GeometryText.ParseShape(label)!;
        Assert.True(shape.IsLine);
        Assert.Equal([new Point2D(0.1, 0.2), new Point2D(0.3, 0.4)], shape.Points);
        // A slot that was never drawn formats as NotMapped, not as an empty shape.
        Assert.Equal(LocalizationCatalog.NotMapped, GeometryText.FormatRuleLabel(config, LineCross, 1));
        Assert.Equal(new BoundingBox(0.5, 0.25, 0.2, 0.1), GeometryText.ParseBox(GeometryText.FormatBox(new BoundingBox(0.5, 0.25, 0.2, 0.1))));
        // A text that does not make a valid box gives null rather than throwing.
        Assert.Null(GeometryText.ParseBox("1,2,0,3"));
        var motion = new Detection2(T0, Guid.Empty, "c", 1, KindConstants.Motion, "", "", Box: "0.5,0.5,0.2,0.2");
        Assert.Equal(0.02 / 0.24, GeometryText.NormalizeDetection(motion).Box!.X, 6);

        var cleared = RuleEditor.ClearSlot(config, slot);
        Assert.Empty(RuleEditor.ListActiveSlots(cleared));
        // Clearing the only named slot leaves Names null, not an empty collection.
        Assert.Null(cleared.Names);
        Assert.Equal(0, RuleEditor.FindFreeSlot(cleared, LineCross));
        // Normalize moves the older channel-wide classes into the rule and is stable.
        var legacy = RuleEditor.Normalize(config with { RuleClasses = null, Classes = [0, 2] });
        // Because RuleClasses is null, the channel-wide classes [0, 2] become the rule's classes.
        Assert.Equal([0, 2], legacy.GetRuleClasses(LineCross, 0));
        // Normalize hands back the same instance when there is nothing to move.
        Assert.Same(legacy, RuleEditor.Normalize(legacy));
    }

    [Fact]
    public void RuleEditor_RecognitionAreas_AndSavedClassesOutsideTheList()
    {
        // A recognition kind's areas (drawn at slot -1) limit only that kind; without any, anywhere counts.
        var config = new AnalyticsConfig { FaceAttendance = true };
        // There are no Face areas yet, so any point counts.
        Assert.True(RuleEditor.IsInsideAreas(config, RuleEditor.FaceKind, new(0.1, 0.1)));
        config = RuleEditor.SetRulePoints(config, RuleEditor.FaceKind, -1, 0, Square);
        Assert.True(RuleEditor.IsInsideAreas(config, RuleEditor.FaceKind, new(0.6, 0.6)));
        Assert.False(RuleEditor.IsInsideAreas(config, RuleEditor.FaceKind, new(0.1, 0.1)));
        // The Face area does not limit the Plate kind.
        Assert.True(RuleEditor.IsInsideAreas(config, RuleEditor.PlateKind, new(0.1, 0.1)));
        // A class saved outside the kind's allowed list survives Normalize.
        var kept = RuleEditor.SetRuleClasses(RuleEditor.SetRulePoints(config, Kind(5), 0, 0, Square), Kind(5), 0, [0, 2]);
        Assert.Equal([0, 2], RuleEditor.Normalize(kept).GetRuleClasses(Kind(5), 0));
    }

    [Fact]
    public void DayHistory_ChartsAndDurations()
    {
        var day = new DateOnly(2026, 3, 30); // a Monday
        // Fourteen days back from Monday 2026-03-30. At hour 9, kind "a" counts 3 in the last week
        // and 2 in the week before; at hour 10, kind "b" counts 1 every day.
        var history = Enumerable.Range(1, 14).SelectMany(back => new[]
        {
            (day.AddDays(-back), 9, "a", back <= 7 ? 3L : 2L), (day.AddDays(-back), 10, "b", 1L),
        }).ToList();
        var summary = ReportBuilder.SummarizeDays(history, day, day);
        // Only the days 7 and 14 back fall on the same weekday as `day`.
        Assert.Equal((14, 2), (summary.Days, summary.SameWeekdays));
        // Hour 9 averages (7 × 3 + 7 × 2) / 14 = 2.5 per day.
        Assert.Equal(2.5, summary.Hours[9], 6);
        // Last week totals 7 × (3 + 1) = 28 and the week before 7 × (2 + 1) = 21, so the change is
        // 28 / 21 - 1, about 0.333.
        Assert.Equal(28.0 / 21 - 1, summary.Change!.Value, 6); // last week against the one before
        Assert.Equal(("a", 2.5), summary.Kinds[0]);
        // Four entries cover only days 1 and 2 back, so there is no earlier week to compare with.
        Assert.Null(ReportBuilder.SummarizeDays(history.Take(4), day, day).Change);

        var chart = ReportBuilder.BuildDaySummary(history.Where(h => h.Item1 == day.AddDays(-1)).ToList(), day.AddDays(-1), day.AddDays(-1));
        // A one-day chart always has one label per hour.
        Assert.Equal(24, chart.Labels.Count);
        Assert.Equal([3, 1], chart.Series.Select(s => s.Values.Sum()));
        // Only 90 and 2 add up to 92; the trailing 7 does not count.
        Assert.Equal(92, ReportBuilder.ParseDuration("90 x 2 y 7"));
        Assert.Equal("Gate LIMIT 2", ReportBuilder.EnsureNumbered("Gate", 2));
        // A name that already carries the number is not numbered twice.
        Assert.Equal("Gate LIMIT 2", ReportBuilder.EnsureNumbered("Gate LIMIT 2", 2));
    }

    [Fact]
    public void AcceptanceReport_ColumnsAndFields()
    {
        var cam = new CameraRecord(1, "Gate", true, "10.0.0.2", "M", "X1", "S1", "aa", "1.0", "Yard", "1080p", "H.264", "25", "4M", "24/7", "", [], "")
            { Coverage24h = 98.5, Breaks24h = 3 };
        var none = new ReportSections([]);
        var full = App.Patterns.ReportBuilder.BuildFullSections(none);
        // There is one column per width, 79 in all.
        Assert.Equal([7.0, 24, 12, 36], full.Select(c => c.Width));
        Assert.Equal("Gate", full[1].Value(cam));
        Assert.Equal(3, App.Patterns.ReportBuilder.BuildShortSections(none).Count);
        Assert.Equal("98.5% · 3 lần đứt", App.Patterns.ReportBuilder.CoverageSummary(cam));

        LabelValue[] disks = [new("A", "1"), new("B", "2"), new("C", "3"), new("D", "4")];
        var dvr = new ReportDvr("10.0.0.1", "sdk", "M", "NVR", "S", "", "", T0, [cam, cam with { Online = false }], "", disks[..2], "");
        // Two disks are joined with " · ".
        Assert.Equal("A - 1 · B - 2", App.Patterns.ReportBuilder.DiskSummary(dvr));
        Assert.DoesNotContain("B - 2", App.Patterns.ReportBuilder.DiskSummary(dvr with { Disks = disks }));
        // Firmware, note and the sections left out give no line.
        Assert.Equal(5, App.Patterns.ReportBuilder.BuildDeviceFields(dvr, none).Count);
        // Blank and whitespace-only values give no field, so only the two filled values remain.
        Assert.Equal(2, App.Patterns.ReportBuilder.ProjectFields(new AcceptanceReport("Co", "", " ", "", "", "a@b.c", "")).Count);
    }

    [Fact]
    public void Crypto_SealOpenAndRecoveryCodes_RolePermissionSets()
    {
        var key = CryptoHelper.GenerateKey();
        var sealedBytes = CryptoHelper.Seal(key, [1, 2, 3]);
        Assert.Equal([1, 2, 3], CryptoHelper.Open(key, sealedBytes));
        // Flipping one bit of the sealed bytes must make Open throw rather than return altered
        // data.
        sealedBytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => CryptoHelper.Open(key, sealedBytes));
        // A buffer too short to be sealed data also throws CryptographicException, not another
        // exception type.
        Assert.ThrowsAny<CryptographicException>(() => CryptoHelper.Open(key, new byte[27]));

        var code = CryptoHelper.GenerateRecoveryCode();
        // Five groups of five characters. The alphabet leaves out I, O, 0 and 1.
        Assert.Matches("^([A-HJ-NP-Z2-9]{5}-){4}[A-HJ-NP-Z2-9]{5}$", code);
        // Spaces in place of dashes and lower case are both accepted and reformatted.
        Assert.Equal(code, CryptoHelper.FormatRecoveryCode(code.Replace("-", " ").ToLowerInvariant()));
        var box = CryptoHelper.Encrypt(key, code);
        Assert.Equal(key, CryptoHelper.Decrypt(box, CryptoHelper.FormatRecoveryCode(code.ToLowerInvariant())));
        // A wrong recovery code gives null, not an exception.
        Assert.Null(CryptoHelper.Decrypt(box, CryptoHelper.GenerateRecoveryCode()));

        var admin = new Account("root", Roles2.Administrator, [], box);
        // The unknown name "bogus" is dropped, and the set here holds only "Admin.Accounts".
        var op = new Account("op", Roles2.Operator, [.. Roles2.GetRolePermissions(Roles2.Operator), "Admin.Accounts", "bogus"], box);
        Assert.Equal(Roles2.All.Count, Roles2.GetPermissionSet(admin).Count);
        Assert.Equal(["Admin.Accounts"], Roles2.GetPermissionSet(op));
        Assert.Equal(Roles2.All.Select(e => e.Key), Roles2.GetRolePermissions(Roles2.Administrator));
        // The lookup ignores surrounding spaces and letter case.
        Assert.Same(admin, new VaultConfig(true, [admin, op], box).FindAccount(" ROOT "));
    }
}
