using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using App.Cameras;
using App.Charting;
using CaltaRio.Core;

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
    private readonly string _imagePath;
    private readonly PreviewOverlay? _previewImage;

    /// <summary>
    /// Plays the recording around a saved picture (<paramref name="imagePath"/>) and shows the
    /// picture over the player until the user seeks; <paramref name="markGroups"/> are the areas
    /// drawn with it.
    /// </summary>
    public ImageLoader(CameraConfig camera, int channel, DateTimeOffset from, DateTimeOffset to, string title, string subtitle,
        string displayName, DateTimeOffset at, string imagePath, IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> markGroups)
        : base(camera, channel, from, to, title, subtitle, displayName, at)
    {
        _title = title;
        _subtitle = subtitle;
        _imagePath = imagePath;
        _markGroups = markGroups;
        _detector = ObjectDetector.Shared;
        _loadCancellation = new CancellationTokenSource();
        if (File.Exists(imagePath))
        {
            _previewImage = new PreviewOverlay();
            if (Content is DockPanel root)
            {
                DockPanel.SetDock(_previewImage, Dock.Top);
                root.Children.Insert(1, _previewImage);
            }
        }
    }

    /// <summary>
    /// Reads and shows the picture, trying again after <see cref="RetryDelay"/> while the file is
    /// still being written (at most until <see cref="LoadTimeout"/>); the image's size against the
    /// player's gives the scale of the marks.
    /// </summary>
    private async void LoadImageAsync(string path, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(LoadTimeout);
        while (true)
        {
            try
            {
                var image = new EncodedImage { Bytes = await File.ReadAllBytesAsync(path, timeout.Token) };
                BitmapSource bitmap = image.ToBitmap();
                _scaleX = Player.ActualWidth > 0 ? Player.ActualWidth / bitmap.PixelWidth : 1;
                _scaleY = Player.ActualHeight > 0 ? Player.ActualHeight / bitmap.PixelHeight : 1;
                _previewImage!.Source = bitmap;
                return;
            }
            catch (IOException) when (_retryCount++ < (int)(LoadTimeout / RetryDelay))
            {
                try
                {
                    await Task.Delay(RetryDelay, timeout.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or OperationCanceledException)
            {
                if (!token.IsCancellationRequested)
                {
                    NoteText.Text = CaltaRio.App.MainWindow.DescribeException(ex);
                }
                return;
            }
        }
    }

    protected override void OnStarted()
    {
        // The rule shape the detection crossed is drawn over the player, captioned with the
        // detection, until the marks are reset.
        if (_markGroups.Count > 0)
        {
            Player.AiMarks.Show(_markGroups, new[] { _title, _subtitle }.Where(text => text.Length > 0).ToArray());
        }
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
        _previewImage?.Hide();
    }

    protected override void KeyNudgeStateMachine()
    {
        // The load token is cancelled before the marks are reset, so cancellation is signalled
        // before reset runs.
        _loadCancellation.Cancel();
        Player.AiMarks.Clear();
    }

    /// <summary>The saved picture above the player; A hides it.</summary>
    private sealed class PreviewOverlay : Image
    {
        public PreviewOverlay()
        {
            MaxHeight = 240;
            Stretch = System.Windows.Media.Stretch.Uniform;
            Margin = new Thickness(0, 0, 0, 8);
        }

        public void Hide() => Visibility = Visibility.Collapsed;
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
