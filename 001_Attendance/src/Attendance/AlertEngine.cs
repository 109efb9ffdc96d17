/*
 * Checks tracked detections against zone rules stored as JSON in an AnalyticsConfig and returns
 * the resulting alert events. Evaluate walks every kind in AnalyticsConfig.RuleKinds and
 * deserializes that kind's zones. It filters tracks by watched class and by per-rule class, then
 * sends each zone to crowd, red-light, fire, line-counting or generic zone checks. A score or
 * share predicate gates each of these checks. State lasts across calls in two places: on the Track
 * objects (Reported, Regions, LineSides, CountedWays, Counted) and in the optional StateTracker
 * (Crowds, RedRuns, Fires, Flow). Calls should therefore come in time order with the same tracks
 * and state. Cross-product, segment-crossing, ray-cast and edge-distance helpers supply all the
 * geometry.
 */
using System.Text.Json;
using Core;
using Devices;

namespace Attendance;

/// <summary>
/// 规则引擎核心类，负责处理监控区域内的各类检测事件
/// 根据区域配置的规则对跟踪目标进行判定并生成相应事件
/// </summary>
public static class AlertEngine
{
    /// <summary>
    /// 聚集人数持续达标后触发事件所需的时间
    /// </summary>
    public static readonly TimeSpan CrowdMinDuration = TimeSpan.FromSeconds(3);
    /// <summary>
    /// 聚集事件触发后人数不足时保留状态的时间
    /// </summary>
    public static readonly TimeSpan CrowdGraceWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// 闯红灯事件等待驶离线确认的最长时间
    /// </summary>
    public static readonly TimeSpan RedRunStaleAfter = TimeSpan.FromSeconds(8);
    /// <summary>
    /// A track counts as recent when its StillSince is within this span of now. The flow marking
    /// and the fire-cell masking both use this test, and it is also the margin by which a flow time
    /// must exceed StillSince.
    /// </summary>
    public static readonly TimeSpan RecentStillWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Look-back span passed to Track.HadStrongRecentScore by HasSureScore.
    /// </summary>
    public static readonly TimeSpan SureScoreWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// 火焰触发后需持续熄灭的时间，之后才允许再次判定
    /// </summary>
    public static readonly TimeSpan FireCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// 足部靠近区域边界时沿用原判定的距离系数（相对检测框高度）
    /// </summary>
    public const double ShareThresholdLow = 0.2;

    /// <summary>
    /// 目标占比的高阈值
    /// </summary>
    public const double ShareThresholdHigh = 0.15;

    /// <summary>
    /// 判断识别结果是否达到规则触发基础相似度
    /// </summary>
    /// <param name="aa">当前规则配置</param>
    /// <param name="ab">跟踪目标</param>
    /// <returns>相似度是否达到基础阈值</returns>
    public static bool HasSureScore(AnalyticsConfig aa, Track ab)
    {
        // Every other gate in this class is built on this check, which passes the configured
        // SureScore and the two-second window to the track.
        return ab.HadStrongRecentScore(aa.SureScore, SureScoreWindow);
    }
    /// <summary>
    /// 判断目标是否达到基础相似度且未被标记为不存在
    /// </summary>
    /// <param name="aa">当前规则配置</param>
    /// <param name="ab">跟踪目标</param>
    /// <returns>是否通过判定</returns>
    public static bool IsPresent(AnalyticsConfig aa, Track ab)
    {
        // Only an explicit false in Present rejects the track; a null Present passes.
        return HasSureScore(aa, ab) && ab.Present != false;
    }

    /// <summary>
    /// 判断目标占比是否未低于高阈值
    /// </summary>
    /// <param name="aa">当前规则配置</param>
    /// <param name="ab">跟踪目标</param>
    /// <returns>是否通过判定</returns>
    public static bool HasHighShare(AnalyticsConfig aa, Track ab)
    {
        // The test is the negation of less-than, so a ShareNow of exactly 0.15, or NaN, passes.
        return IsPresent(aa, ab) && !(ab.ShareNow < ShareThresholdHigh);
    }

    /// <summary>
    /// 判断目标占比是否未低于低阈值
    /// </summary>
    /// <param name="aa">当前规则配置</param>
    /// <param name="ab">跟踪目标</param>
    /// <returns>是否通过判定</returns>
    public static bool HasLowShare(AnalyticsConfig aa, Track ab)
    {
        // Unlike HasHighShare, this does not require IsPresent, so a track whose Present is false
        // can still pass. The share floor here is 0.1.
        return HasSureScore(aa, ab) && !(ab.ShareNow < 0.1);
    }

    /// <summary>
    /// 规则处理核心方法
    /// 接收跟踪目标并根据规则配置判断是否触发相应事件
    /// </summary>
    /// <param name="config">监控区域配置对象</param>
    /// <param name="tracks">跟踪目标集合</param>
    /// <param name="now">当前时间戳</param>
    /// <param name="state">区域状态</param>
    /// <returns>触发的规则结果列表</returns>
    public static IReadOnlyList<AlertEvent> Evaluate(AnalyticsConfig config, IReadOnlyList<Track> tracks, DateTime now, StateTracker? state = null)
    {
        List<AlertEvent> events = [];
        // Unwatched classes are dropped once, up front. Only the fire branch receives the
        // unfiltered tracks list.
        var watched = tracks.Where(track => config.IsWatchedClass(track.ClassId)).ToList();
        foreach (var kind in AnalyticsConfig.RuleKinds)
        {
            var json = config.GetZoneValue(kind);
            // A kind with no stored JSON is skipped outright.
            if (json.Length == 0) continue;
            ConstraintSet zones;
            // JSON or argument errors skip only this kind; any other exception type propagates to
            // the caller.
            try { zones = RuleConverters.DeserializeRules(json); }
            catch (Exception ex) when (ex is JsonException or ArgumentException) { continue; }

            for (int index = 0; index < zones.Rules.Count; index++)
            {
                var zone = zones.Rules[index];
                // Disabled zones are skipped. A zone needs at least 2 points when the set is
                // marked Line and at least 3 otherwise.
                if (!zone.On || zone.Points.Count < (zones.Line ? 2 : 3)) continue;

                // The key is the kind's position times 100 plus the zone index. For example,
                // position 2 with zone 4 gives 204. The key identifies the rule in the track and
                // state dictionaries, so it stays distinct only while a kind has fewer than 100
                // zones.
                int key = Array.IndexOf(AnalyticsConfig.RuleKinds, kind) * 100 + index;
                var candidates = watched.Where(track => config.ContainsRuleClass(kind, index, track.ClassId)).ToList();
                switch (kind)
                {
                    case var k when k == Resources.Messages.hY():
                        // The crowd check sees only candidates that pass HasSureScore.
                        EvaluateCrowd(config, zone, index, key, candidates.Where(track => HasSureScore(config, track)).ToList(), now, state, events);
                        break;
                    case var k when k == Resources.Messages.Ih():
                        // This kind produces no events here.
                        break;
                    case var k when k == Resources.Messages.hW():
                        // All lines of this kind are handled together on the zone-0 pass. Zone 0
                        // serves as the stop line and the later zones as exit lines.
                        if (index == 0) EvaluateRedLightRun(config, zones, key, candidates, now, state, events);
                        break;
                    case var k when k == Resources.Messages.hy():
                        var flames = state?.Flames;
                        // A flame grid for this zone index must exist in state. Without state or a
                        // grid the zone is skipped, and nothing is recorded.
                        if (flames is not null && index < flames.Length && flames[index] is { } grid)
                            EvaluateFire(config.GetValue(kind, index), grid, index, key, tracks, now, state!, events);
                        break;
                    default:
                        // Flow marking runs only for kind hx() and only when a StateTracker is
                        // supplied.
                        if (kind == Resources.Messages.hx() && state != null)
                        {
                            // 区域向外各扩展半个宽高，近期有人员足部进入时记录时间
                            var minX = zone.Points.Min(point => point.X);
                            var minY = zone.Points.Min(point => point.Y);
                            var maxX = zone.Points.Max(point => point.X);
                            var maxY = zone.Points.Max(point => point.Y);
                            // Example: a zone spanning x 100..300 gets a margin of 100, so feet
                            // from x 0 to 400 qualify.
                            var marginX = (maxX - minX) * 0.5;
                            var marginY = (maxY - minY) * 0.5;

                            if (watched.Any(track =>
                                    DetectionClasses.DescribeClass(track.ClassId) == Resources.Messages.Ll() &&
                                    now - track.StillSince < RecentStillWindow &&
                                    track.Foot.X >= minX - marginX &&
                                    track.Foot.X <= maxX + marginX &&
                                    track.Foot.Y >= minY - marginY &&
                                    track.Foot.Y <= maxY + marginY))
                            {
                                // The latest qualifying time overwrites the previous one. The hx()
                                // check below needs this time to be later than the still track's
                                // StillSince plus RecentStillWindow.
                                state.Flow[key] = now;
                            }
                        }

                        foreach (var track in candidates)
                        {
                            // Kind hz() ignores Reported, so one track can produce an event in
                            // each direction. Every other kind fires at most once per track and
                            // key.
                            if (kind == Resources.Messages.hz()) CountLineCrossing(track, zone, index, key, now, events, HasLowShare(config, track));
                            else if (!track.Reported.Contains(key))
                            {
                                // The first switch picks the geometric or timing condition and
                                // always runs, which matters because MatchesZoneRule updates
                                // track.Regions each frame. The confidence gate runs only when
                                // that condition holds. hv() accepts only IN or Mn zones and fires
                                // on a crossing against the zone's direction. hx() needs Foot and
                                // Anchor inside, enough stillness, and, when state exists, a later
                                // flow time. hZ() needs LowSince to have lasted min(v, max(2,
                                // v/2)) seconds, so v=10 gives 5 and v=3 gives 2.
                                bool hit =
                                    kind switch
                                    {
                                        var k when k == Resources.Messages.hU() => track.Previous is { } previous && IsCrossing(previous, track.Foot, zone.Points[0], zone.Points[1], zone.Direction),
                                        var k when k == Resources.Messages.hv() => DetectionClasses.DescribeClass(track.ClassId) == Resources.Messages.Ll() && (zone.Direction == Resources.Messages.IN() || zone.Direction == Resources.Messages.Mn()) && track.Previous is { } previous && IsCrossing(previous, track.Foot, zone.Points[0], zone.Points[1], zone.Direction == Resources.Messages.IN() ? Resources.Messages.Mn() : Resources.Messages.IN()),
                                        var k when k == Resources.Messages.hx() => DetectionClasses.DescribeClass(track.ClassId) == Resources.Messages.Ll() && IsInsidePolygon(track.Foot, zone.Points) && IsInsidePolygon(track.Anchor, zone.Points) && (now - track.StillSince).TotalSeconds >= config.GetValue(kind, index) && (state == null || (state.Flow.TryGetValue(key, out var flowAt) && flowAt > track.StillSince + RecentStillWindow)),
                                        var k when k == Resources.Messages.hZ() => DetectionClasses.PairedClassIds.Contains(track.ClassId) && IsInsidePolygon(track.Foot, zone.Points) && (now - track.StillSince).TotalSeconds >= config.GetValue(kind, index) && track.LowSince is { } lowSince && (now - lowSince).TotalSeconds >= Math.Min(config.GetValue(kind, index), Math.Max(2, config.GetValue(kind, index) / 2.0)),
                                        _ => MatchesZoneRule(kind, key, track, zone.Points, config.GetValue(kind, index), now)
                                    } && kind switch
                                    {
                                        var k when k == Resources.Messages.hu() || k == Resources.Messages.hV() || k == Resources.Messages.hZ() => HasHighShare(config, track),
                                        var k when k == Resources.Messages.hw() || k == Resources.Messages.hX() => IsPresent(config, track),
                                        var k when k == Resources.Messages.hv() || k == Resources.Messages.hU() => HasLowShare(config, track),
                                        _ => HasSureScore(config, track)
                                    };
                                if (hit)
                                {
                                    // Marking the key stops this track from reporting the same
                                    // rule again on later frames.
                                    track.Reported.Add(key);
                                    events.Add(new AlertEvent(kind, index, track.Id, track.ClassId, track.Detection.Score, track.Detection.Box, now, Resources.Messages.aW(), 0, Resources.Messages.aW()));
                                }
                            }
                        }
                        break;
                }
            }
        }

        // Each event takes the name configured for its kind and rule index; when no name is set,
        // the event is returned unchanged.
        return events.Select(alert =>
        {
            var name = config.LookupName(alert.Kind, alert.Rule);
            if (string.IsNullOrEmpty(name)) return alert;
            return alert with { Name = name };
        }).ToList();
    }

    /// <summary>
    /// 红灯闯越规则处理
    /// 检测车辆是否在红灯状态下越过停止线
    /// </summary>
    /// <param name="config">监控区域配置</param>
    /// <param name="zones">停止线与驶离线配置</param>
    /// <param name="key">唯一规则标识</param>
    /// <param name="tracks">检测目标集合</param>
    /// <param name="now">当前时间</param>
    /// <param name="state">区域状态</param>
    /// <param name="events">输出结果列表</param>
    private static void EvaluateRedLightRun(AnalyticsConfig config, ConstraintSet zones, int key, List<Track> tracks, DateTime now, StateTracker? state, List<AlertEvent> events)
    {
        // Pending red runs live in state, so nothing is evaluated without it.
        if (state == null) return;
        var lines = zones.Rules.Select((zone, position) => (zone, position)).Where(x => x.zone.On && x.zone.Points.Count >= 2).ToList();
        // If zone 0 is disabled or has fewer than 2 points, the whole rule is dropped, even when
        // other lines are valid.
        if (lines.Count == 0 || lines[0].position != 0) return;

        var stopLine = lines[0].zone;
        var exitLines = lines.Skip(1).Select(x => x.zone).ToList();
        // Only the first lamp is read. With no lamps the value is null, which never equals true,
        // so no new runs are recorded, though pending ones still age out below.
        var red = state.Lamps is { Length: > 0 } ? state.Lamps[0] : default(bool?);
        foreach (var track in tracks)
        {
            if (DetectionClasses.DescribeClass(track.ClassId) != Resources.Messages.Ll()) continue;
            if (track.Previous is not { } previous) continue;

            // Crossing any exit line in the Im() direction discards the track's pending alert.
            // This happens before the stop-line test for the same frame.
            if (exitLines.Any(line => IsCrossing(previous, track.Foot, line.Points[0], line.Points[1], Resources.Messages.Im())))
                state.RedRuns.Remove(track.Id);

            // A new run needs all of the following: a red lamp, a key not yet reported, a stop
            // line directed IN() or Mn(), a crossing in that direction this frame, and
            // HasLowShare.
            var result = red == true && !track.Reported.Contains(key)
                         && (stopLine.Direction == Resources.Messages.IN() || stopLine.Direction == Resources.Messages.Mn())
                         && IsCrossing(previous, track.Foot, stopLine.Points[0], stopLine.Points[1], stopLine.Direction) && HasLowShare(config, track);
            if (!result) continue;

            track.Reported.Add(key);
            var alert = new AlertEvent(Resources.Messages.hW(), 0, track.Id, track.ClassId, track.Detection.Score, track.Detection.Box, now, Resources.Messages.aW(), 0, Resources.Messages.aW());
            // With no exit lines the alert is emitted at once. Otherwise it waits in RedRuns,
            // keyed by track id.
            if (exitLines.Count == 0) events.Add(alert);
            else state.RedRuns[track.Id] = alert;
        }

        // Pending alerts whose At time is at least 8 seconds old are emitted. ToList snapshots the
        // matches so the loop can remove entries as it goes.
        foreach (var (id, pending) in state.RedRuns.Where(x => now - x.Value.At >= RedRunStaleAfter).ToList())
        {
            state.RedRuns.Remove(id);
            events.Add(pending);
        }
    }

    /// <summary>
    /// 火焰检测规则处理
    /// 通过分析点亮格子的闪烁变化和位置稳定性判断是否存在火焰
    /// </summary>
    /// <param name="seconds">采样窗口秒数</param>
    /// <param name="grid">火焰格子模型</param>
    /// <param name="index">规则索引</param>
    /// <param name="key">唯一规则标识</param>
    /// <param name="tracks">检测到的目标集合</param>
    /// <param name="now">当前时间</param>
    /// <param name="state">当前状态实例</param>
    /// <param name="events">输出结果列表</param>
    private static void EvaluateFire(double seconds, CellGrid grid, int index, int key, IReadOnlyList<Track> tracks, DateTime now, StateTracker state, List<AlertEvent> events)
    {
        // 先复制，后续排除掉被人员框占据的格子
        var cells = (bool[])grid.Cells.Clone();
        // Any track with a StillSince under three seconds old masks every lit cell whose centre
        // lies in its box, edges included, whether or not its class is watched.
        foreach (var track in tracks.Where(x => now - x.StillSince < RecentStillWindow))
        {
            var box = track.Detection.Box;
            for (int i = 0; i < cells.Length; i++)
            {
                if (!cells[i]) continue;
                var pos = grid.CellCentre(i);
                // 人员框覆盖此格则视为遮挡
                if (pos.X >= box.X && pos.X <= box.Right && pos.Y >= box.Y && pos.Y <= box.Bottom) cells[i] = false;
            }
        }

        int lit = cells.Count(x => x);
        // One FireState is kept per key and is created the first time the key is seen.
        if (!state.Fires.TryGetValue(key, out var fire)) state.Fires[key] = fire = new FireState();
        // The rule value gives the window length in seconds, with a floor of 1 second.
        var window = TimeSpan.FromSeconds(Math.Max(1, seconds));
        // Each sample stores the masked cell array. Samples older than the window are then dropped
        // from the front of the queue.
        fire.Looks.Enqueue((now, cells, lit));
        while (fire.Looks.Count > 0 && now - fire.Looks.Peek().Item1 > window) fire.Looks.Dequeue();
        if (lit > 0) fire.LastLit = now;
        // 已处于燃烧状态时，只有稳定熄灭超过容忍时间才允许重新触发。
        if (fire.Burning)
        {
            // While burning, no event is raised. The flag clears only after 30 seconds with no lit
            // cell, so a lasting fire produces a single event.
            if (now - fire.LastLit >= FireCooldown) fire.Burning = false;
            return;
        }
        // 采样需覆盖窗口的 75% 以上，且至少 75% 的采样点有点亮格子
        var looks = fire.Looks.ToArray();
        // Example with a 4-second window: there must be at least 4 samples, the oldest must be at
        // least 3 seconds old, at least 3 of 4 samples must be lit, and the current frame must
        // have lit cells.
        if (looks.Length < 4 || now - looks[0].Item1 < window * 0.75 || looks.Count(x => x.Item3 > 0) < looks.Length * 0.75 || lit == 0) return;
        var changes = new List<double>();
        for (int current = 1; current < looks.Length; current++)
        {
            // The change rate is differing cells divided by cells lit in either sample. For
            // example, {a,b} followed by {b,c,d} gives a union of 4, 3 differing, and a rate of
            // 0.75. Pairs with nothing lit are skipped.
            int union = 0, differing = 0;
            for (int cell = 0; cell < cells.Length; cell++)
            {
                bool before = looks[current - 1].Item2[cell], after = looks[current].Item2[cell];
                if (before | after) union++;
                if (before != after) differing++;
            }
            if (union > 0) changes.Add((double)differing / union);
        }
        // 相邻采样变化率过低视为静止光源
        if (changes.Count == 0 || changes.Average() < (grid.Colourless ? 0.3 : 0.2)) return;

        // The position must be stable: every lit sample's centroid must stay within a fifth of the
        // grid area's width and height of the mean centroid.
        var litLooks = looks.Where(x => x.Item3 > 0).ToArray();
        var centers = litLooks.Select(x => CellCentroid(grid, x.Item2)).ToArray();
        var centerX = centers.Average(x => x.X);
        var centerY = centers.Average(x => x.Y);
        if (centers.Any(x => Math.Abs(x.X - centerX) > grid.Area.Width / 5 || Math.Abs(x.Y - centerY) > grid.Area.Height / 5)) return;
        // The number of cells ever lit across lit samples may be at most four times the mean lit
        // count. For example, a mean of 3 allows up to 12 distinct cells.
        if (Enumerable.Range(0, cells.Length).Count(cell => litLooks.Any(x => x.Item2[cell])) > litLooks.Average(x => x.Item3) * 4) return;

        // The flag is set before the event is added, so later frames take the cooldown branch.
        fire.Burning = true;
        // The bounds enclose the cells lit in the current masked frame, each reaching half a cell
        // width and height from its centre.
        double minX = 1, minY = 1, maxX = 0, maxY = 0;
        for (int cell = 0; cell < cells.Length; cell++)
        {
            if (!cells[cell]) continue;
            var center = grid.CellCentre(cell);
            double halfWidth = grid.Area.Width / grid.Columns / 2, halfHeight = grid.Area.Height / grid.Rows / 2;
            minX = Math.Min(minX, center.X - halfWidth);
            minY = Math.Min(minY, center.Y - halfHeight);
            maxX = Math.Max(maxX, center.X + halfWidth);
            maxY = Math.Max(maxY, center.Y + halfHeight);
        }
        // The score is twice the mean change rate, capped at 1 and rounded to 2 places, so 0.35
        // gives 0.7. Track id and class are both -1.
        events.Add(new AlertEvent(Resources.Messages.hy(), index, -1, -1, Math.Round(Math.Min(1, changes.Average() * 2), 2), new BoundingBox(minX, minY, maxX - minX, maxY - minY), now, Resources.Messages.aW(), 0, Resources.Messages.aW()));
    }

    /// <summary>
    /// 计算格子集合中心点，用于定位火焰位置
    /// </summary>
    private static Point2D CellCentroid(CellGrid aa, bool[] ab)
    {
        // Averages the centres of the set cells; an array with no set cells returns (0, 0).
        double ac = 0, ad = 0;
        int ae = 0;
        for (int af = 0; af < ab.Length; af++)
        {
            if (!ab[af]) continue;
            var ag = aa.CellCentre(af);
            ac += ag.X; ad += ag.Y; ae++;
        }
        return ae == 0 ? new Point2D(0, 0) : new Point2D(ac / ae, ad / ae);
    }

    /// <summary>
    /// 计数线规则处理
    /// 记录目标位于线的哪一侧，换侧时根据方向计数
    /// </summary>
    /// <param name="aa">跟踪目标</param>
    /// <param name="ab">计数线</param>
    /// <param name="ac">规则索引</param>
    /// <param name="ad">唯一规则标识</param>
    /// <param name="ae">当前时间</param>
    /// <param name="af">输出结果列表</param>
    /// <param name="ag">是否允许计数</param>
    private static void CountLineCrossing(Track aa, DetectionZone ab, int ac, int ad, DateTime ae, List<AlertEvent> af, bool ag)
    {
        var ah = ab.Points[0];
        var ai = ab.Points[1];
        var aj = aa.Foot;
        // 叉积 / 边长 = 有符号垂直距离
        double ak = Math.Sqrt((ai.X - ah.X) * (ai.X - ah.X) + (ai.Y - ah.Y) * (ai.Y - ah.Y));
        // A zero-length line has no sides, so nothing is tracked.
        if (ak <= 0) return;
        double al = Cross(ah, ai, aj) / ak;
        // This is a dead band. For example, with a box height of 100, any foot within 20 units of
        // the line records no side, so jitter near the line cannot flip sides.
        if (Math.Abs(al) <= 0.2 * aa.Detection.Box.Height) return;
        var am = Math.Sign(al);
        // On first sighting, only the side and foot position are stored.
        if (!aa.LineSides.TryGetValue(ad, out var an)) { aa.LineSides[ad] = (am, aj); return; }
        if (an.Item1 == am) { aa.LineSides[ad] = (am, aj); return; }
        // The side has flipped. The new side is stored, then the path from the last stored foot to
        // the current foot is tested against the finite segment.
        aa.LineSides[ad] = (am, aj);
        // If the path passes beyond an end of the segment, neither direction matches, aW() is
        // used, and the next check may reject it as empty.
        var ao = IsCrossing(an.Item2, aj, ah, ai, Resources.Messages.IN()) ? Resources.Messages.IN() : IsCrossing(an.Item2, aj, ah, ai, Resources.Messages.Mn()) ? Resources.Messages.Mn() : Resources.Messages.aW();
        // ag carries the HasLowShare result. A false CountedWays.Add blocks a second count in the
        // same direction for this key. Because the side was already updated, a blocked flip is not
        // retried.
        if (ao.Length == 0 || !ag || !aa.CountedWays.Add((ad, ao))) return;
        // Keeps the latest counted direction and time for each key.
        aa.Counted[ad] = (ao, ae);
        af.Add(new AlertEvent(Resources.Messages.hz(), ac, aa.Id, aa.ClassId, aa.Detection.Score, aa.Detection.Box, ae, ao, 0, Resources.Messages.aW()));
    }

    /// <summary>
    /// 聚集（人流）规则处理
    /// 区域内人数持续达到阈值时触发聚集事件
    /// </summary>
    /// <param name="config">规则配置</param>
    /// <param name="zone">区域</param>
    /// <param name="index">规则索引</param>
    /// <param name="key">唯一规则标识</param>
    /// <param name="tracks">检测到的目标集合</param>
    /// <param name="now">当前时间</param>
    /// <param name="state">人流状态实例（为空时自动创建）</param>
    /// <param name="events">输出结果列表</param>
    private static void EvaluateCrowd(AnalyticsConfig config, DetectionZone zone, int index, int key, List<Track> tracks, DateTime now, StateTracker? state, List<AlertEvent> events)
    {
        // Only tracks of class Gf() whose foot lies inside the polygon are counted.
        var inZone = tracks.Where(x => DetectionClasses.DescribeClass(x.ClassId) == Resources.Messages.Gf() && IsInsidePolygon(x.Foot, zone.Points)).ToList();
        // Without a caller-supplied tracker, a fresh one is used. It holds nothing across calls,
        // so the first qualifying frame only starts the timer.
        state ??= new StateTracker();
        bool known = state.Crowds.TryGetValue(key, out var crowd);
        // The threshold is the rule value truncated to an int, with a floor of 2. So 1.7 gives 2
        // and 5.9 gives 5.
        if (inZone.Count < Math.Max(2, (int)config.GetValue(Resources.Messages.hY(), index)))
        {
            if (!known) return;
            // In the tuple, Item1 is the start time, Item2 says whether the event fired, and Item3
            // is when the count first dropped after firing. An unfired entry is discarded at once,
            // while a fired one survives for up to 60 seconds from the first drop.
            if (!crowd.Item2 || (crowd.Item3 is { } since && now - since >= CrowdGraceWindow))
            {
                state.Crowds.Remove(key);
                return;
            }
            if (crowd.Item3 is null)
                state.Crowds[key] = (crowd.Item1, crowd.Item2, now);
            return;
        }
        if (!known)
        {
            // The first frame at threshold starts the timer without firing.
            state.Crowds[key] = (now, false, null);
            return;
        }
        if (crowd.Item2)
        {
            // Returning to threshold after firing clears the drop time, so the grace window starts
            // fresh on the next drop. No second event is raised.
            if (crowd.Item3 is not null)
                state.Crowds[key] = (crowd.Item1, crowd.Item2, null);
            return;
        }
        // Example: a crowd that starts at t fires on the first frame at or after t+3 seconds.
        if (now - crowd.Item1 < CrowdMinDuration) return;
        state.Crowds[key] = (crowd.Item1, true, null);
        // The event box is the union of the counted boxes. The score is their mean, and the head
        // count goes into the event.
        var minX = inZone.Min(x => x.Detection.Box.X);
        var minY = inZone.Min(x => x.Detection.Box.Y);
        var maxX = inZone.Max(x => x.Detection.Box.Right);
        var maxY = inZone.Max(x => x.Detection.Box.Bottom);
        events.Add(new AlertEvent(Resources.Messages.hY(), index, -1, 0, inZone.Average(x => x.Detection.Score), new BoundingBox(minX, minY, maxX - minX, maxY - minY), now, Resources.Messages.aW(), inZone.Count, Resources.Messages.aW()));
    }

    /// <summary>
    /// 判断目标是否满足区域停留、进入或离开规则
    /// </summary>
    /// <param name="aa">规则类型</param>
    /// <param name="ab">唯一规则标识</param>
    /// <param name="ac">跟踪目标</param>
    /// <param name="ad">区域顶点集合</param>
    /// <param name="ae">停留时间阈值</param>
    /// <param name="af">判断时间戳</param>
    /// <returns>是否满足规则条件</returns>
    private static bool MatchesZoneRule(string aa, int ab, Track ac, IReadOnlyList<Point2D> ad, double ae, DateTime af)
    {
        // ag starts as the raw inside test for the foot.
        var ag = IsInsidePolygon(ac.Foot, ad);
        bool ah = ac.Regions.TryGetValue(ab, out var ai);
        // Hysteresis: a change of side within 0.2 box heights of any edge is ignored and the
        // previous side is kept. For example, a box height of 150 allows 30 units.
        if (ah && ai.Item1 != ag && DistanceToEdges(ac.Foot, ad) <= ShareThresholdLow * ac.Detection.Box.Height) ag = ai.Item1;
        // Regions stores the side and the time that side began; the time resets only when the side
        // actually changes.
        if (!ah || ai.Item1 != ag) ac.Regions[ab] = (ag, af);
        var aj = ac.Regions[ab];
        // hu() and hV() need ae seconds inside since entry. hw() needs a switch from outside to
        // inside, and hX() a switch from inside to outside. A track seen for the first time never
        // matches hw() or hX().
        return aa switch
        {
            var aa1 when aa1 == Resources.Messages.hu() || aa1 == Resources.Messages.hV() => ag && (af - aj.Item2).TotalSeconds >= ae,
            var aa1 when aa1 == Resources.Messages.hw() => ah && !ai.Item1 && ag,
            var aa1 when aa1 == Resources.Messages.hX() => ah && ai.Item1 && !ag,
            _ => false
        };
    }

    /// <summary>
    /// 计算点位到多边形边集合的最小距离
    /// </summary>
    /// <param name="aa">目标坐标点</param>
    /// <param name="ab">多边形顶点集合</param>
    /// <returns>点位到边集合的最小欧氏距离</returns>
    private static double DistanceToEdges(Point2D aa, IReadOnlyList<Point2D> ab)
    {
        // Each edge runs from ab[ae] to ab[ad], with ae trailing ad, so the closing edge from the
        // last vertex to the first is included. An empty list returns double.MaxValue.
        double ac = double.MaxValue; int ad = 0, ae = ab.Count - 1;
        while (ad < ab.Count)
        {
            var af = ab[ae]; var am = ab[ad];
            // 计算一个比例 ag，用于参数化线段上最近的点。
            // 如果 aa 到直线上最近的点在线段之外，則此比例会被截断
            // 小于 0 截为 0 和大于 1 截为 1
            double ag = am.X - af.X, ah = am.Y - af.Y, ai = ag * ag + ah * ah;
            // A zero-length edge uses t = 0, so the distance is measured to its vertex.
            double aj = ai <= 0 ? 0 : Math.Clamp(((aa.X - af.X) * ag + (aa.Y - af.Y) * ah) / ai, 0, 1);
            double ak = af.X + aj * ag - aa.X, al = af.Y + aj * ah - aa.Y;
            ac = Math.Min(ac, Math.Sqrt(ak * ak + al * al)); ae = ad++;
        }

        return ac;
    }

    /// <summary>
    /// 判断两点是否满足方向跨线条件
    /// 分别通过叉乘判断方向，是否在同一侧
    /// </summary>
    /// <param name="aa">前一帧足端坐标</param>
    /// <param name="ab">当前帧足端坐标</param>
    /// <param name="ac">线段 a 点</param>
    /// <param name="ad">线段 b 点</param>
    /// <param name="ae">配置方向规则</param>
    /// <returns>是否符合跨线方向</returns>
    public static bool IsCrossing(Point2D aa, Point2D ab, Point2D ac, Point2D ad, string ae)
    {
        // af and ag give the previous and current foot's sides of the line. If either point lies
        // exactly on the line, no crossing is reported.
        double af = Cross(ac, ad, aa), ag = Cross(ac, ad, ab);
        if (af == 0 || ag == 0 || Math.Sign(af) == Math.Sign(ag)) return false;
        double aj = Cross(aa, ab, ac), ah = Cross(aa, ab, ad);
        // This test needs the segment's endpoints on opposite sides of the movement, which rejects
        // paths passing beyond the segment. An endpoint exactly on the path still passes.
        if (Math.Sign(aj) == Math.Sign(ah)) return false;
        // IN() requires moving from the negative to the positive cross-product side, and Mn() the
        // reverse. Any other string accepts both directions.
        bool ai = ae switch { var ae1 when ae1 == Resources.Messages.IN() => af < 0 && ag > 0, var ae1 when ae1 == Resources.Messages.Mn() => af > 0 && ag < 0, _ => true };
        return ai;
    }

    /// <summary>
    /// 计算叉积（判断点与线段的相对位置）
    /// </summary>
    /// <param name="aa">线段起点</param>
    /// <param name="ab">线段终点</param>
    /// <param name="ac">目标点</param>
    /// <returns>叉积值，正值表示点在线段左侧，负值表示右侧</returns>
    private static double Cross(Point2D aa, Point2D ab, Point2D ac) => (ab.X - aa.X) * (ac.Y - aa.Y) - (ab.Y - aa.Y) * (ac.X - aa.X);

    /// <summary>
    /// 判断点是否在多边形内部
    /// 使用射线投射算法判断点位是否在多边形内
    /// </summary>
    /// <param name="aa">目标坐标点</param>
    /// <param name="ab">多边形顶点集合</param>
    /// <returns>点是否在多边形内部</returns>
    public static bool IsInsidePolygon(Point2D aa, IReadOnlyList<Point2D> ab)
    {
        // This is an even-odd ray cast toward +x: each edge crossing the point's y to the right of
        // the point toggles the result.
        bool ac = false;
        int ad = 0, ae = ab.Count - 1;
        while (ad < ab.Count)
        {
            // The straddle test guarantees that the two y values differ, so the division is never
            // by zero. Because > is used on both ends, a vertex at the ray's height is counted
            // once.
            if (ab[ad].Y > aa.Y != ab[ae].Y > aa.Y && aa.X < (ab[ae].X - ab[ad].X) * (aa.Y - ab[ad].Y) / (ab[ae].Y - ab[ad].Y) + ab[ad].X)
                ac = !ac;
            ae = ad++;
        }
        return ac;
    }
}
