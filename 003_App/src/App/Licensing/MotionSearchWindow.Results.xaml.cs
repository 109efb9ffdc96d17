/*
 * Supplies helpers for the search and the results grid. PlayFromPeak opens playback around a hit.
 * Snapshot bytes are decoded either into a 160×90 grayscale pixel array for motion measurement or
 * into a frozen thumbnail, and both decoders return null on the listed decode failures instead of
 * throwing. AddColumn adds bound text columns, and MotionHit is the row record whose string
 * properties feed those columns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Charting;
using App.Recovery;
using D;
using Localization;
using MotionMoment = CamDiscovery.ActivityWindow;

namespace App.Licensing;

sealed partial class MotionSearchWindow
{
    static Border Spacer(double width = 8) => new () { Width = width };
    void PlayFromPeak(MotionHit row)
    {
        DateTimeOffset start = row.Moment.Start;
        DateTimeOffset end = row.Moment.End;

        // Playback ends 15 s after the hit but at most 10 min after its start. A 30 s hit gives
        // end+15 s, because 45 s is under the cap, while a 12 min hit gives start+10 min.
        DateTimeOffset windowEnd = (end.AddSeconds(15) - start >
            TimeSpan.FromMinutes(10)) ?
            start.AddMinutes(10) : end.AddSeconds(15);

        // Playback opens 5 s before the hit starts, in a modeless window owned by this one.
        PlaybackWindow play = new (_camera, _channel,
            start.AddSeconds(-5), windowEnd,
            StringTable.PlaybackTitlePrefix() + _name + StringTable.StringAt11() +
                start.ToLocalTime().ToString(StringTable.TimeFormat()),
            _name + StringTable.HitCaptionSeparator() + row.Start,
            _name, start)
        {
            Owner = this,
            ShowInTaskbar = false
        };
        DialogHost.CenterOverOwner(play, this);
        play.Show();
    }

    static byte[] TileFromSnapshotBytes(byte[] bytes)
    {
        try
        {
            BitmapImage b = new ();
            b.BeginInit();
            b.StreamSource = new MemoryStream(bytes);
            // Setting both sizes decodes to exactly 160×90, which the fixed buffer below depends
            // on. OnLoad caching reads every pixel at EndInit, so the stream is not needed
            // afterwards.
            b.DecodePixelWidth = 160;
            b.DecodePixelHeight = 90;
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit();
            b.Freeze();

            // Gray8 is one byte per pixel, so the stride is 160 and the tile holds 160×90 = 14,400
            // bytes.
            FormatConvertedBitmap g = new (b, PixelFormats.Gray8, null, 0);
            byte[] tile = new byte[160 * 90];
            g.CopyPixels(tile, 160, 0);

            return tile;
        }
        catch (Exception ex) when (ex is NotSupportedException or
            FileFormatException or IOException or ArgumentException)
        {
            return null;
        }
    }

    static BitmapSource ThumbnailFromBytes(byte[] bytes, int width)
    {
        try
        {
            BitmapImage b = new ();
            b.BeginInit ();
            b.StreamSource = new MemoryStream (bytes);
            b.DecodePixelWidth = width;
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.EndInit ();
            b.Freeze ();

            return b;
        }
        catch (Exception ex) when (ex is NotSupportedException or
            FileFormatException or IOException)
        {
            return null;
        }
    }

    static void AddColumn(DataGrid grid, string header, string path,
        DataGridLength width)
    {
        DataGridTextColumn column = new ()
        {
            Header = header,
            Binding = new Binding (path) { Mode = BindingMode.OneWay },
            Width = width
        };

        grid.Columns.Add(column);
    }

    /// <summary>
    /// A result row is the detected moment plus a thumbnail, which is null when no frame qualified.
    /// Start, Length and Amount are the texts the grid columns bind to.
    /// </summary>
    internal sealed record MotionHit(MotionMoment Moment,
        BitmapSource Picture)
    {
        public string Start => Moment.Start.ToLocalTime().ToString(StringTable.DateTimeFormat());

        /// <summary>
        /// Under 1 s uses a fixed label, under a minute shows whole seconds, and longer moments
        /// show minutes plus the seconds part. For example, 75.4 s gives 1 minute and 15 seconds.
        /// </summary>
        public string Length => Moment.Length < TimeSpan.FromSeconds(1) ?
            StringTable.UnderOneSecond() : Moment.Length.TotalMinutes < 1 ?
            $"{(int) Moment.Length.TotalSeconds}{StringTable.SecondsSuffix()}" :
            $"{(int) Moment.Length.TotalMinutes}{StringTable.MinutesSuffix()}" +
            $"{Moment.Length.Seconds}{StringTable.SecondsSuffix()}";

        /// <summary>
        /// Peak is multiplied by 100 before formatting, so 0.42 is formatted as 42.
        /// </summary>
        public string Amount => NumberFormatHolder.Format(Moment.Peak * 100,
            StringTable.PercentFormat());
    }
}
