using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Charting;

namespace App.ImageLoading;

internal sealed partial class ImageLoader : PlaybackWindow
{
    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ShortWait = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LongWait = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> _markGroups;
    private readonly string _title;
    private readonly string _subtitle;
    private readonly ObjectDetector _detector;
    private readonly CancellationTokenSource _loadCancellation;
    private int _retryCount;
    private double _scaleX;
    private double _scaleY;

    protected override void OnStarted()
    {
        // The background load starts only when a preview image exists, so starting without a
        // preview does nothing.
        if (_previewImage is not null)
        {
            LoadImageAsync(_imagePath, _loadCancellation.Token);
        }
    }

    protected override void OnSeekBegin()
    {
        // With no preview image, a seek does nothing.
        _previewImage?.A();
    }

    protected override void KeyNudgeStateMachine()
    {
        // The load token is cancelled before the marks are reset, so cancellation is signalled
        // before reset runs.
        _loadCancellation.Cancel();
        Player.AiMarks.A();
    }

    private sealed class EncodedImage
    {
        public byte[] Bytes;

        /// <summary>
        /// Every call decodes the bytes again, and no bitmap is cached.
        /// </summary>
        internal BitmapSource ToBitmap() => ImageOps.DecodeImage(Bytes);
    }
}
