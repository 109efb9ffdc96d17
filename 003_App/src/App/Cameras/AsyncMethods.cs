/*
 * Finds the oldest day with recordings on a camera channel by probing one month at a time,
 * disconnects a client while ignoring I/O, state and cancellation errors, and collects a device's
 * names while keeping pending names apart until they are rendered into one string.
 */
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Cameras;

internal static class AsyncMethods
{
    public const int MaxAttempts = 4;
    private const int Concurrent = 2;

    /// <summary>
    /// Walks back month by month (at most 24 months) and returns the earliest day that has
    /// recordings on the channel, or null when none is found.
    /// </summary>
    private static async Task<DateTime?> FindEarliestRecording(ProbeResult client, int channel, CancellationToken ct)
    {
        DateTime? earliest = null;
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (int i = 0; i < 24; i++)
        {
            // The range spans the whole month, from midnight on the first up to one second before
            // the next month starts.
            IReadOnlyList<DateTime> days = await client.GetRecordingDays(channel, month, month.AddMonths(1).AddSeconds(-1), ct);
            if (days.Count == 0)
            {
                // Only the current month may be empty without ending the search. For example,
                // nothing this month but days last month continues the walk, while a second empty
                // month in a row stops it.
                if (earliest.HasValue || i >= 1) break;
            }
            else
            {
                // Each pass goes one month further back, so a non-empty month replaces earliest
                // with an older minimum.
                earliest = days.Min();
            }
            month = month.AddMonths(-1);
        }
        return earliest;
    }

    /// <summary>Disconnects the client, ignoring the usual connection and cancellation failures.</summary>
    private static async Task DisconnectQuietly(ProbeResult client)
    {
        try
        {
            await client.Disconnect();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
        {
        }
    }

    /// <summary>Names collected for a device, plus the names still pending.</summary>
    private sealed class NameList
    {
        private CameraConfig device;
        private CancellationToken cancelToken;
        public readonly List<string> Names;
        private readonly List<string> pendingNames;

        public NameList(CameraConfig device, CancellationToken ct)
        {
            this.device = device;
            cancelToken = ct;
            Names = new List<string>();
            pendingNames = new List<string>();
        }

        public bool Lost { get; private set; }

        public void RemoveName(string prefix)
        {
            // Matching is ordinal on the prefix plus a fixed table string, so a name that only
            // shares the bare prefix stays.
            Names.RemoveAll(name => name.StartsWith(prefix + StringTable.StringAt442(), StringComparison.Ordinal));
            pendingNames.Remove(prefix);
        }

        public override string ToString()
        {
            // Pending names form one extra entry after a fixed lead string, and zero-length
            // entries are dropped before joining.
            string text = string.Join(StringTable.StringAt295(),
                Names.Append(pendingNames.Count == 0
                        ? StringTable.StringAt2()
                        : StringTable.StringAt3783() + string.Join(StringTable.StringAt1307(), pendingNames))
                    .Where(s => s.Length > 0));
            if (string.IsNullOrEmpty(text))
                return StringTable.StringAt2();
            return text + StringTable.StringAt380();
        }
    }
}
