using System;
using System.Collections.Generic;
using System.Windows;
using App.Licensing;
using App.Recovery;
using Playback;

namespace CaltaRio.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A camera profile placed on a wall tile.
        /// </summary>
        private sealed partial record PageItem;

        /// <summary>
        /// One saved wall tile: camera, profile token, display name
        /// and whether the stream quality is picked automatically.
        /// </summary>
        private sealed record CameraSnapshot(
            Guid CameraId, string Token, string Name, bool AutoQuality);

        /// <summary>
        /// Saved wall layout: the layout index, the active page
        /// and every tile that was on the wall.
        /// </summary>
        private sealed record LayoutPage(
            int Layout, int Page, IReadOnlyList<CameraSnapshot> Tiles);

        /// <summary>
        /// Channel targets that were assigned, plus the entries
        /// that could not be read.
        /// </summary>
        internal sealed record SessionResult(
            IReadOnlyList<ChannelAssignWindow.ChannelTarget> Targets,
            IReadOnlyList<string> Unread);

        /// <summary>
        /// State of a tile grid.
        /// </summary>
        private sealed class AnimationState
        {
            /// <summary>
            /// Starts as null! and is never set here, so it must be assigned before first use;
            /// reading it earlier gets a null at run time.
            /// </summary>
            internal CameraTile primary = null!;
            /// <summary>
            /// Same rule as primary: null! only hides the compiler warning, and the field still
            /// holds null until something assigns it.
            /// </summary>
            internal CameraTile secondary = null!;
            /// <summary>
            /// Readonly fixes the list instance for the object's lifetime, but its tiles can still
            /// be added, removed or cleared.
            /// </summary>
            internal readonly List<CameraTile> entries = new List<CameraTile>();
            /// <summary>
            /// Defaults to four columns per row; with eight entries that gives two full rows.
            /// </summary>
            internal int columns = 4;
            /// <summary>The same tiles as entries, under the names the wall's callers use.</summary>
            internal List<CameraTile> Tiles => entries;
        }

        /// <summary>
        /// A recording download: source device, time window,
        /// destination path and the download entry that tracks it.
        /// </summary>
        private sealed record CameraSourceKey(
            DeviceTreeItem Source,
            DateTimeOffset Start,
            DateTimeOffset End,
            string Destination,
            DownloadItem Task)
        {
            /// <summary>The file the download writes.</summary>
            public string Path => Destination;
        }

        /// <summary>
        /// A marker on the playback timeline.
        /// </summary>
        private sealed record TimelineMarker(
            DateTimeOffset At,
            string Name,
            string? Picture,
            bool Bookmark = false);

        /// <summary>
        /// A saved playback position: source device, time window,
        /// current position and whether playback was paused.
        /// </summary>
        private sealed partial class PlaybackItem
        {
            private readonly DeviceTreeItem source;
            private readonly DateTimeOffset start;
            private readonly DateTimeOffset end;
            private readonly DateTimeOffset at3;
            private readonly bool isPaused;

            public PlaybackItem(DeviceTreeItem Source, DateTimeOffset Start, DateTimeOffset End, DateTimeOffset At, bool Paused)
            {
                source = Source;
                start = Start;
                end = End;
                at3 = At;
                isPaused = Paused;
            }

            public DeviceTreeItem Source => source;
            public DateTimeOffset Start => start;
            public DateTimeOffset End => end;
            public DateTimeOffset At => at3;
            public bool Paused => isPaused;

            private Type EqualityContract => typeof(PlaybackItem);

            public override int GetHashCode() => HashCode.Combine(EqualityContract, source, start, end, at3, isPaused);
        }
    }
}
