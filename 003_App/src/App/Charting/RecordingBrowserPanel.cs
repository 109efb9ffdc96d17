/*
 * Lists the picture and video files found under the storage root's recordings and snapshots
 * folders, newest first, in a grouped and filterable list beside a preview pane. RefreshAsync
 * scans on a worker thread, keeps only the latest scan's result and hands it to the filter view
 * built over _items. Selection, double-click and each row's play button all go through
 * ShowRecording, which alone owns the one media player and the item it plays. RecordingItem gets
 * each entry's time, source and subject from its file name under the current scheme, then older
 * schemes, then the file's creation time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using LibVLCSharp.Shared;
using Localization;
using Playback;
using Support;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace App.Charting;

internal sealed partial class RecordingBrowserPanel : DockPanel
{
    /// <summary>
    /// Raised by each refresh. A scan that finishes after a newer refresh has started sees a
    /// different value and drops its result.
    /// </summary>
    private int _generation;
    private readonly PagedFilterView<RecordingItem> _search;
    private readonly ObservableCollection<RecordingItem> _items = [];
    private readonly ListBox _list = new();
    private readonly Border _preview = new();
    private readonly TextBlock _summary = new() { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 8, 0, 0) };
    private readonly TextBlock _counter = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
    /// <summary>
    /// Holds at most one player. _playing is the item it plays, and the two are set and cleared
    /// together.
    /// </summary>
    private MediaPlayer? _player;
    private RecordingItem? _playing;

    public RecordingBrowserPanel()
    {
        Margin = new(0, 14, 0, 0);

        var view = new ListCollectionView(_items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(StringTable.GroupPath()));
        _list.ItemsSource = view;

        _search = new PagedFilterView<RecordingItem>(_items, static s => s.Path, static s => [s.Name, s.Day], true, false);
        _search.Attach(_list);

        _list.ItemContainerStyle = new(typeof(ListBoxItem), (Style)Application.Current.FindResource(StringTable.StringAt215()));
        _list.ItemContainerStyle.Setters.Add(new Setter(ListBoxItem.PaddingProperty, Application.Current.FindResource(StringTable.ItemPaddingKey())));

        var dock = new FrameworkElementFactory(typeof(DockPanel));
        var play = new FrameworkElementFactory(typeof(Button));
        // The play button's label and tooltip both follow the row's playing flag. True shows the
        // stop texts, and any other value shows the play texts.
        play.SetBinding(ContentControl.ContentProperty, new Binding(StringTable.PlayingPath()) { Converter = new BoolSwitchConverter(StringTable.StopLabel(), StringTable.PlayLabel()) });
        play.SetBinding(ToolTipProperty, new Binding(StringTable.PlayingPath()) { Converter = new BoolSwitchConverter(StringTable.StopToolTip(), StringTable.PlayToolTip()) });
        play.SetResourceReference(StyleProperty, StringTable.PlayButtonStyleKey());
        play.SetValue(DockPanel.DockProperty, Dock.Right);
        // The button is the sender, and its DataContext is the row's RecordingItem, which
        // TogglePlayer reads.
        play.AddHandler(Button.ClickEvent, new RoutedEventHandler(TogglePlayer));
        dock.AppendChild(play);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(StringTable.LinePath()));
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        dock.AppendChild(name);
        _list.ItemTemplate = new() { VisualTree = dock };

        var header = new FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new Binding(StringTable.StringAt213()));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        header.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 3));
        header.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        _list.GroupStyle.Add(new GroupStyle { HeaderTemplate = new() { VisualTree = header } });

        _list.SelectionChanged += OnSelect;
        _list.MouseDoubleClick += OnPlay;

        var open = new Button { Content = StringTable.OpenFolderLabel() };
        open.Click += OpenFolder;

        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 0) };
        notice.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());

        // The notice shows only when nothing matches. With a filter it names the trimmed filter
        // text; otherwise it says there are no recordings.
        _search.Changed += () =>
        {
            notice.Visibility = _search.Matching.Count is 0 ? Visibility.Visible : Visibility.Collapsed;
            notice.Text = _search.Filtered
                ? StringTable.NoMatchPrefix() + _search.Filter.Text.Trim() + StringTable.NoMatchSuffix()
                : StringTable.NoRecordingsText();
        };

        var frame = new Border { BorderThickness = new(1), Padding = new(8) };
        frame.Child = _preview;
        frame.MinHeight = 200;
        // The brush and background are set on the element SetCornerResource returns, and that
        // element is the one placed in the layout.
        var framed = CornerRadiusThemes.SetCornerResource(frame, StringTable.PreviewCornerKey());
        framed.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
        framed.SetResourceReference(Border.BackgroundProperty, StringTable.PreviewBackgroundKey());

        var detail = new DockPanel { Margin = new(14, 0, 0, 0) };
        var head = new DockPanel { Margin = new(0, 0, 0, 8) };
        _summary.Margin = new(0, 0, 12, 0);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        _summary.FontWeight = FontWeights.SemiBold;
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        head.Children.Add(_summary);
        PanelLayout.TightenChildren(head);
        // The DockPanel docks head at the top and the counter at the bottom, and framed, added
        // last, fills the space between them.
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_counter, Dock.Bottom);
        detail.Children.Add(head);
        detail.Children.Add(_counter);
        detail.Children.Add(framed);

        var left = new DockPanel { Width = 400 };
        _search.Bar.Width = 400;
        DockPanel.SetDock(_search.Bar, Dock.Top);
        DockPanel.SetDock(notice, Dock.Top);
        _list.Margin = new(0, 8, 0, 0);
        left.Children.Add(_search.Bar);
        left.Children.Add(notice);
        left.Children.Add(_list);
        // The left column is 400 wide. The detail pane, added last, takes the rest of the width.
        DockPanel.SetDock(left, Dock.Left);

        Children.Add(left);
        Children.Add(detail);
    }

    public async void RefreshAsync()
    {
        // The await resumes on the calling UI thread, so the generation check and the list updates
        // below run there.
        var generation = ++_generation;
        var found = await Task.Run(Scan);

        // For example, a refresh with generation 1 that finishes after a refresh with generation 2
        // began finds 1 != 2 and returns without touching the list.
        if (generation != _generation)
            return;

        _search.SetSource(found);

        // The first item is chosen only when nothing is selected, so a refresh keeps the current
        // choice. Setting it raises SelectionChanged, which previews the item.
        if (_list.SelectedItem is null && _items.Count > 0)
            _list.SelectedItem = _items[0];
    }

    private void TogglePlayer(object sender, RoutedEventArgs e)
    {
        // Marking the click handled keeps the routed event from travelling further up from the
        // button.
        e.Handled = true;

        // This asks to play, so pressing the button of the item that already plays stops it.
        if ((sender as FrameworkElement)?.DataContext is RecordingItem item)
            ShowRecording(item, true);
    }

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        if (_list.SelectedItem is RecordingItem item)
            ShowRecording(item, false);
    }

    private void OnPlay(object sender, MouseButtonEventArgs e)
    {
        if (_list.SelectedItem is RecordingItem item)
            ShowRecording(item, true);
    }

    private void OpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell has something to open on a fresh install.
            Directory.CreateDirectory(StoragePaths.Root);
            Process.Start(new ProcessStartInfo(StoragePaths.Root) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            StatusText.SetStatus(_counter, MainWindow.DescribeException(ex), StatusTone.Failure, true);
        }
    }

    /// <summary>
    /// Shows the item in the preview: a picture at once, a video as its name until it is played.
    /// Playing the video that already plays stops it.
    /// </summary>
    private async void ShowRecording(RecordingItem item, bool play)
    {
        _summary.Text = item.Line;
        _counter.Text = item.Path;
        // This is decided before the teardown below, because the teardown clears _playing.
        bool stop = play && Equals(_playing, item);
        // The player is torn down on any play request, or when a different item is shown. Merely
        // selecting the item that already plays leaves it running.
        if (_player != null && (play || !Equals(_playing, item)))
        {
            MediaPlayer player = _player;
            // The fields are cleared before the await so that calls arriving meanwhile see no
            // player.
            _player = null;
            _playing = null;
            _preview.Child = null;
            // Stop runs on the thread pool so the UI thread does not wait for it. The player is
            // disposed only after it has stopped.
            await Task.Run(player.Stop);
            player.Dispose();
        }
        if (stop)
            return;
        try
        {
            if (!item.IsVideo)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file at EndInit, so the image file is not kept open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(item.Path);
                bitmap.EndInit();
                _preview.Child = new Image { Source = bitmap, Stretch = Stretch.Uniform };
                return;
            }
            if (!play)
            {
                // _player can still be set here only when this same item is playing. In that case
                // its video view stays instead of being replaced by the name.
                if (_player == null)
                    _preview.Child = new TextBlock { Text = item.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                return;
            }
            LibVLC vlc = await VlcInstanceProvider.GetInstanceTask();
            var player = new MediaPlayer(vlc);
            _player = player;
            _playing = item;
            // The player and item are recorded before Play, so a later call can stop this player.
            _preview.Child = new HwndVideoView { MediaPlayer = player };
            using var media = new Media(vlc, item.Path, FromType.FromPath);
            // A refused start becomes an IOException carrying the path, which the handler below
            // reports in the counter line.
            if (!player.Play(media))
                throw new IOException(item.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException or UriFormatException)
        {
            StatusText.SetStatus(_counter, MainWindow.DescribeException(ex), StatusTone.Failure, true);
        }
    }

    private static List<RecordingItem> Scan()
    {
        var found = new List<RecordingItem>();

        // Both folders are searched with all their subfolders, and a missing folder is skipped.
        foreach (var branch in new[] { Path.Combine(StoragePaths.Root, StringTable.RecordingsFolder()), Path.Combine(StoragePaths.Root, StringTable.SnapshotsFolder()) })
        {
            if (!Directory.Exists(branch))
                continue;

            foreach (var info in new DirectoryInfo(branch).EnumerateFiles(StringTable.AllFilesPattern(), SearchOption.AllDirectories))
            {
                // Extensions are compared lower-cased, so a file ending in .MP4 matches an entry
                // of .mp4. Files with other extensions are ignored.
                if (!ClipNaming.VideoExtensions.Concat(ClipNaming.ImageExtensions).Contains(info.Extension.ToLowerInvariant()))
                    continue;

                // The creation time is kept as At, which When falls back to.
                found.Add(new(info.FullName, info.CreationTime));
            }
        }

        // Sorting uses When, so a time stamped in the file name wins over the file's creation
        // time.
        return found.OrderByDescending(static s => s.When).ToList();
    }

    internal sealed partial record RecordingItem(string Path, DateTime At)
    {
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

        private string[] Parts => Regex.Replace(Name, StringTable.NameNoisePattern(), StringTable.StringAt3()).Split(StringTable.NamePartSeparator());

        /// <summary>
        /// For example, with four parts p0 p1 p2 p3 where p3 parses as a stamp, When comes from p3,
        /// What is p2 and Source joins p0 and p1.
        /// </summary>
        private bool Named =>
            Parts is { Length: >= 3 } && DateTime.TryParseExact(Parts[^1], StringTable.StampFormat(), CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>
        /// Older name schemes: the ClipNaming parse gives time and lens, and a legacy pattern gives
        /// time, lens and mode. Both return null when neither matches.
        /// </summary>
        private (DateTime When, string Lens, string Mode)? Earlier
        {
            get
            {
                if (ClipNaming.ParseRecordingName(Name) is (var when, _, _, var lens))
                    return (when, lens, StringTable.StringAt3());

                var legacy = Regex.Match(Name, StringTable.LegacyNamePattern());

                // In the legacy match, group 1 is the stamp, group 2 the lens, and group 3 the
                // mode with underscores shown as spaces.
                if (legacy.Success && DateTime.TryParseExact(legacy.Groups[1].Value, StringTable.StringAt105(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
                    return (stamp, legacy.Groups[2].Value, legacy.Groups[3].Value.Replace('_', ' ').Trim());

                return null;
            }
        }

        /// <summary>
        /// The order is: stamp in the current scheme, then an older scheme's time, then the file's
        /// creation time.
        /// </summary>
        public DateTime When => Named ? DateTime.ParseExact(Parts[^1], StringTable.StampFormat(), CultureInfo.InvariantCulture) : Earlier?.When ?? At;

        public string Source => Named ? string.Join(StringTable.StringAt11(), Parts[..^2]) : Earlier?.Mode ?? StringTable.StringAt3();

        /// <summary>What the recording shows: the part before the stamp, else the older scheme's lens, else the name.</summary>
        public string What => Named ? Parts[^2] : Earlier?.Lens ?? Name;

        public string Line => When.ToString(StringTable.TimeFormat()) + StringTable.LineSeparator() + What;

        /// <summary>
        /// The source is appended only when it is not empty.
        /// </summary>
        public string Day => When.ToString(StringTable.DayFormat()) + (Source.Length > 0 ? StringTable.StringAt11() + Source : StringTable.StringAt3());

        /// <summary>
        /// Only video extensions are checked here, so every other scanned file is shown as a
        /// picture.
        /// </summary>
        public bool IsVideo => ClipNaming.VideoExtensions.Contains(System.IO.Path.GetExtension(Path).ToLowerInvariant());
    }

    /// <summary>
    /// Converts one way only; ConvertBack throws.
    /// </summary>
    private sealed class BoolSwitchConverter(object yes, object no) : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
            value is true ? yes : no;

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
