/*
 * Searches the recordings between _from and _to for motion and fills _results, returning the hit
 * count. Recording spans are fetched and split to at most ClipAnalyzer.MaxSpan. Frames from each
 * span are streamed and reduced to grayscale tiles, then scored by MotionDetector, and the scores
 * go to MotionCollector, which hands back finished moments. A span that fails is counted and
 * audited while the search goes on. The final status and audit entry report hits, analysed frames,
 * cancellation and failures.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using App.Cameras;
using App.Charting;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using D;
using d;
using Localization;
using Support;
using MotionMoment = CamDiscovery.ActivityWindow;

namespace App.Licensing;

sealed partial class MotionSearchWindow
{
    internal async Task<int> SearchAsync()
    {
        // Without the permission, nothing is cleared or started and 0 is returned.
        if (!AccessGuard.IsAllowed(StringTable.MotionSearchPermission()))
        {
            StatusText.SetStatus(_status, StringTable.MotionSearchDenied(),
                StatusTone.Failure, true);
            return 0;
        }

        // This tries to close a region still being drawn before the polygon is read below.
        if (_renderer.IsDrawing) _renderer.TryCloseCurrent();

        // A polygon that is open or has fewer than 3 points becomes null, and MotionDetector
        // receives that null as its region.
        IReadOnlyList<NormalizedPoint> poly =
            _polygon.Closed && _polygon.Points.Count >= 3 ?
            _polygon.Shape : null;
        // Medium is used when the selection carries no MotionLevel tag.
        MotionLevel level = (ThresholdCombo.SelectedItem as ComboBoxItem)?.Tag
            is MotionLevel chosen ? chosen : MotionLevel.Medium;
        _results.Clear();
        _status.Text = StringTable.StringAt2();

        int count = 0;
        int analysed = 0;
        int failedScans = 0;
        Exception lastScanFault = null;
        bool completed;

        try
        {
            completed = await ButtonCancel.RunAsync(StartButton,
                StringTable.CancelSearchText(), async token =>
            {
                // Detector, collector and best-frame state live inside the run, so each search
                // starts fresh.
                MotionDetector detector = new (poly);
                MotionCollector collector = new (level);
                byte[] bestFrame = null;
                double bestScore = 0;
                DateTimeOffset? previousEnd = null;

                // AddHit makes a row from a finished moment using the best frame kept since the
                // last hit, then resets that frame and its score. Null moments are ignored.
                void AddHit(MotionMoment moment)
                {
                    if (moment == null)
                        return;

                    _results.Add(new MotionHit(moment, bestFrame == null ?
                        null : ThumbnailFromBytes(bestFrame, 160)));
                    count++;
                    bestFrame = null;
                    bestScore = 0;
                }

                List<(DateTimeOffset, DateTimeOffset)> windows =
                    await RecordingSource.GetRecordingSpans(_camera, _channel,
                        _from, _to, token);

                foreach ((DateTimeOffset start, DateTimeOffset end) in
                    RecordingSource.SplitSpans(windows, ClipAnalyzer.MaxSpan))
                {
                    // When a span does not begin exactly where the previous one ended, the open
                    // moment is flushed and the detector is rebuilt, so detector state does not
                    // carry across the gap. The first span always takes this path because
                    // previousEnd starts null.
                    if (previousEnd != start)
                    {
                        AddHit(collector.Flush());
                        detector = new MotionDetector(poly);
                    }

                    previousEnd = end;

                    try
                    {
                        await foreach ((DateTimeOffset r, byte[] picture) in
                            RecordingSource.StreamFrames(_camera, _channel,
                                start, end, 1, false, null, token))
                        {
                            // Decoding runs on the thread pool. Frames that fail to decode are
                            // skipped and not counted as analysed.
                            byte[] tile = await Task.Run(
                                () => TileFromSnapshotBytes(picture), token);

                            if (tile == null)
                                continue;

                            double amount = detector.Measure(tile);
                            analysed++;

                            // The collector sees every score, even those below threshold. A moment
                            // it returns is recorded before this frame is considered as a picture,
                            // so this frame counts toward the next hit.
                            AddHit(collector.Add(r, amount));

                            // Only frames at or above the level's threshold, and better than the
                            // best score so far, become the thumbnail.
                            if (amount >= MotionDetector.ThresholdFor(level) &&
                                amount > bestScore)
                            {
                                bestFrame = picture;
                                bestScore = amount;
                            }

                            // This text holds the latest frame time, and the stopped message
                            // quotes it.
                            CountText.Text = r.ToLocalTime().ToString(StringTable.TimeFormat());
                        }
                    }
                    catch (Exception ex) when
                        (ex is not OperationCanceledException and
                        not OutOfMemoryException)
                    {
                        // Cancellation and out-of-memory still propagate, while any other span
                        // failure is counted and audited here. Clearing previousEnd forces the
                        // next span to flush and rebuild the detector.
                        failedScans++;
                        lastScanFault = ex;
                        previousEnd = null;

                        string context = StringTable.StringAt58() + _channel +
                            StringTable.FieldSeparator() +
                            start.ToString(StringTable.ResourceText5944()) +
                            StringTable.SpanSeparator() +
                            end.ToString(StringTable.ResourceText5944());

                        CaltaRio.App.App.Audit.Write(
                            StringTable.MotionSearchAuditCategory(),
                            StringTable.ResourceText5943(), _camera.Id,
                            ErrorFormatter.Describe(ex), context, null);
                    }
                }

                AddHit(collector.Flush());
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures outside a span, such as fetching spans, end the search here. Rows already
            // added stay, and count reports them.
            CaltaRio.App.App.Audit.Write(StringTable.MotionSearchAuditCategory(),
                StringTable.StringAt299(), _camera.Id,
                ErrorFormatter.Describe(ex), null, null);
            StatusText.SetStatus(_status, MainWindow.DescribeException(ex),
                StatusTone.Failure, true);
            return count;
        }

        // The note gives the failure count and only the last fault. With no failures it reuses the
        // initial status text.
        string failureNote = failedScans != 0 ?
            StringTable.StringAt132() + failedScans +
            StringTable.FailedSpansSeparator() +
            MainWindow.DescribeException(lastScanFault).TrimEnd('.') +
            StringTable.StringAt313() :
            StringTable.StringAt2();

        string outcome = !completed ?
            StringTable.SearchStoppedPrefix() + count +
            StringTable.SearchStoppedAt() + CountText.Text +
            StringTable.SearchStoppedSuffix() :
            StringTable.SearchFoundPrefix() + count +
            StringTable.SearchFramesSeparator() + analysed +
            StringTable.SearchFramesSuffix();

        // The tone is Success only when the search completed with no failed spans. It is Warning
        // when the search completed but failures left zero frames analysed, and Neutral otherwise,
        // including cancellation.
        StatusText.SetStatus(_status, outcome + failureNote,
            completed && failedScans == 0 ? StatusTone.Success :
            completed && analysed == 0 ? StatusTone.Warning :
            StatusTone.Neutral, true);

        CaltaRio.App.App.Audit.Write(StringTable.MotionSearchAuditCategory(),
            completed ? StringTable.SearchCompletedAction() :
                StringTable.SearchCancelledAction(),
            _camera.Id, null,
            StringTable.StringAt58() + _channel + StringTable.FieldSeparator() +
                count + StringTable.FieldSeparator() + analysed,
            null);

        return count;
    }
}
