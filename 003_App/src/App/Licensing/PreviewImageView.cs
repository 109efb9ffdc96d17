// RegionPicker names this view ImagePresenter.
global using ImagePresenter = App.Licensing.PreviewImageView;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Charting;

namespace App.Licensing;

/// <summary>
/// The camera's still picture with an editor canvas laid over it: while loaded it keeps the
/// picture fresh from the snapshot cache and reports capture problems (null when they clear).
/// </summary>
internal sealed class PreviewImageView : Grid
{
    private readonly Image picture;
    private readonly SnapshotCache still;
    private CancellationTokenSource? refresh;

    public PreviewImageView(FrameworkElement canvas, SnapshotCache still)
    {
        this.still = still;
        picture = new Image { Width = canvas.Width, Height = canvas.Height, Stretch = Stretch.Fill };
        HorizontalAlignment = HorizontalAlignment.Center;
        Background = Brushes.Black;
        Children.Add(picture);
        Children.Add(canvas);
        Loaded += OnLoaded;
        Unloaded += (_, _) => refresh?.Cancel();
    }

    public event Action<Exception>? Problem;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        refresh?.Cancel();
        refresh = new CancellationTokenSource();
        if (still.Latest is { } latest)
            Show(latest);
        await still.RefreshAsync(Show, error => Problem?.Invoke(error), refresh.Token);
    }

    private void Show(byte[] frame)
    {
        try
        {
            var image = new BitmapImage();
            using var stream = new MemoryStream(frame);
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            picture.Source = image;
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or IOException)
        {
            Problem?.Invoke(error);
        }
    }
}
