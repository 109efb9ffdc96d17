/*
 * Shows the recordings found under a data folder in a grouped, filterable list, and plays or shows
 * any chosen item in one of up to four LibVLC preview tiles. Folder scans run off the UI thread,
 * and a generation counter drops any scan that a newer one has overtaken. Double-clicking a row,
 * or pressing its button, sends the item to AddTileAsync. AddTileAsync fills tile slots in order
 * until four exist, then reuses the selected tile. A shared isClosing flag, set when the tiles are
 * stopped, blocks new tiles and late refreshes. The Closing handler cancels the first close, stops
 * every tile, then closes again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Recovery;
using CaltaRio.App;
using LibVLCSharp.Shared;
using Localization;
using Microsoft.Win32;
using Playback;
using Support;
using RecordingItem = App.Charting.RecordingBrowserPanel.RecordingItem;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace App.Licensing;

/// <summary>
/// Window listing the recordings under the data folder, grouped by day, with
/// an optional downloads card and up to four preview tiles that play a
/// selected clip or show a still image.
/// </summary>
public sealed partial class RecordingsWindow : Window
{
    /// <summary>
    /// The LibVLC engine every tile builds its MediaPlayer from; tiles dispose their own players
    /// but never this engine.
    /// </summary>
    private readonly LibVLC libVlc;
    private readonly DataFolder dataFolder;
    private readonly ListBox recordingsList = new();
    /// <summary>
    /// Backing collection for the grouped ListCollectionView, and the source the filter view is
    /// built over.
    /// </summary>
    private readonly ObservableCollection<RecordingItem> recordings = [];
    private readonly PagedFilterView<RecordingItem> filterView;
    private readonly ListBox downloadsList = new();
    private readonly Grid tilesGrid = new();
    private readonly Grid rootGrid;
    private readonly TextBox folderBox = new() { IsReadOnly = true };
    /// <summary>
    /// At most four tiles; a tile's index is also its slot number and its place in the 2×2 layout.
    /// </summary>
    private readonly List<CameraTile> tiles = [];
    /// <summary>
    /// Set handed to DataFolder.ListRecordings on each scan; replaced only when RefreshListAsync
    /// receives a non-null set.
    /// </summary>
    private HashSet<string> activeFiles;
    /// <summary>
    /// Set once by StopAllTilesAsync and never cleared; afterwards no tile is added and finished
    /// scans are discarded.
    /// </summary>
    private bool isClosing;
    /// <summary>
    /// Slot that AddTileAsync reuses once all four tiles exist.
    /// </summary>
    private int selectedTile;
    /// <summary>
    /// Index of the tile that fills the whole area, or -1 when the tiles share the grid.
    /// </summary>
    private int expandedTile = -1;
    private readonly Func<Guid, int, string> channelName;
    private readonly Action<DownloadItem> stopDownload;
    private const double DownloadRowHeight = 40;
    /// <summary>
    /// Incremented by each RefreshListAsync call, so only the newest scan may publish its rows.
    /// </summary>
    private int refreshGeneration;

    /// <summary>
    /// Builds a two-column layout: a 330-wide list and the tile grid. When downloads is null,
    /// BuildFolderPanel later leaves out the downloads card.
    /// </summary>
    internal RecordingsWindow(LibVLC vlc, HashSet<string> activeFiles,
        IEnumerable downloads = null,
        Func<Guid, int, string> channelName = null, Action<DownloadItem> stopDownload = null)
    {
        Style = (Style)FindResource(typeof(Window));
        Title = StringTable.aCQ();
        libVlc = vlc;
        this.activeFiles = activeFiles;
        dataFolder = new DataFolder(CaltaRio.App.App.DataRoot);
        this.channelName = channelName;
        this.stopDownload = stopDownload;
        downloadsList.ItemsSource = downloads;
        Width = 1050;
        Height = 680;
        rootGrid = new Grid();
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition());
        Content = rootGrid;
        rootGrid.Children.Add(recordingsList);
        Grid.SetColumn(tilesGrid, 1);
        rootGrid.Children.Add(tilesGrid);
        // Row containers derive from a style resource and take their padding from another
        // resource.
        recordingsList.ItemContainerStyle = new Style(typeof(ListBoxItem), (Style)FindResource(StringTable.StringAt215()))
        {
            Setters = { new Setter(PaddingProperty, FindResource(StringTable.Lq())) },
        };
        // With two alternation indices, alternate rows can be styled differently.
        recordingsList.AlternationCount = 2;
        // The filter view identifies rows by path and searches the terms from GetSearchTerms. It
        // is attached to the list before any rows exist.
        filterView = new PagedFilterView<RecordingItem>(recordings, item => item.Path, GetSearchTerms, true, false);
        filterView.Attach(recordingsList);

        // Row template: a DockPanel whose button docks right, so the name text fills the remaining
        // width.
        var preview = new FrameworkElementFactory(typeof(DockPanel));

        var playback = new FrameworkElementFactory(typeof(Button));
        // The button's content and tooltip change only for items whose IsVideo is false. Video
        // items, and anything that isn't a RecordingItem, get the other text.
        playback.SetBinding(ContentProperty, new Binding
        {
            Converter = new FuncValueConverter(value => value is RecordingItem { IsVideo: false } ? StringTable.LS() : StringTable.Lr()),
        });
        playback.SetBinding(ToolTipProperty, new Binding
        {
            Converter = new FuncValueConverter(value => value is RecordingItem { IsVideo: false } ? StringTable.LT() : StringTable.Ls()),
        });
        playback.SetResourceReference(StyleProperty, StringTable.Lt());
        playback.SetValue(DockPanel.DockProperty, Dock.Right);
        // The handler is registered on the factory, so every generated button routes to
        // OnOpenItemClick. That method finds its recording through the button's DataContext.
        playback.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnOpenItemClick));
        preview.AppendChild(playback);

        var file = new FrameworkElementFactory(typeof(TextBlock));
        // A Binding with no path passes the whole row item to the converter, so GetRowText and
        // GetRowToolTip receive the RecordingItem itself.
        file.SetBinding(TextBlock.TextProperty, new Binding
        {
            Converter = new FuncValueConverter(GetRowText),
        });
        file.SetBinding(ToolTipProperty, new Binding { Converter = new FuncValueConverter(GetRowToolTip) });
        file.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        file.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        preview.AppendChild(file);
        recordingsList.ItemTemplate = new DataTemplate { VisualTree = preview };

        // Group header: a bold text bound to a property of the group object produced by the view's
        // group description.
        var header = new FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new Binding(StringTable.StringAt213()));
        header.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        header.SetValue(MarginProperty, new Thickness(0, 12, 0, 8));
        recordingsList.GroupStyle.Add(new GroupStyle
        {
            HeaderTemplate = new DataTemplate { VisualTree = header },
        });

        recordingsList.MouseDoubleClick += OnListDoubleClick;

        // The first scan starts without being awaited. The list gets its ItemsSource only when
        // that scan completes.
        RefreshListAsync();

        Closing += OnClosing;
        // Recordings moved out of the folder (RetentionMonitor) leave the list.
        Action<IReadOnlyDictionary<string, string>> moved = _ => Dispatcher.BeginInvoke(new Action(() => RefreshListAsync()));
        global::App.Charting.Events.Moved += moved;
        Closed += (_, _) => global::App.Charting.Events.Moved -= moved;
        WindowRegistry.Register(this, null, null);
    }

    /// <summary>
    /// Removes the recordings list from this window and returns the tile
    /// grid alone, so it can be hosted elsewhere.
    /// </summary>
    public UIElement CollapseChannelList()
    {
        // Clearing Content detaches rootGrid from the window, so it can be given a new parent. The
        // zero-width first column keeps the tiles in column 1 without reserving space for the
        // list.
        Content = null;
        rootGrid.Children.Remove(recordingsList);
        rootGrid.ColumnDefinitions[0].Width = new GridLength(0);
        rootGrid.Margin = new Thickness(11);
        return rootGrid;
    }

    /// <summary>
    /// Builds a side panel with the folder row and filter bar on top, an optional downloads card at
    /// the bottom, and the recordings list filling the rest as the last child. WPF gives an element
    /// only one parent, so recordingsList must be removed from rootGrid by CollapseChannelList
    /// before this runs. The method can be called once only, because folderBox and the filter bar
    /// are reused.
    /// </summary>
    public UIElement BuildFolderPanel()
    {
        var root = new DockPanel();

        var storage = new StackPanel();
        DockPanel.SetDock(storage, Dock.Top);
        root.Children.Add(storage);

        var streamsPanel = new StackPanel();
        DockPanel.SetDock(streamsPanel, Dock.Bottom);
        root.Children.Add(streamsPanel);

        storage.Children.Add(new TextBlock { Text = StringTable.aCq(), FontWeight = FontWeights.SemiBold });
        folderBox.Text = dataFolder.Folder;
        // NaN width means auto, so together with Stretch the box takes whatever width the row
        // leaves.
        folderBox.Width = double.NaN;
        folderBox.MaxWidth = double.PositiveInfinity;
        folderBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        folderBox.ToolTip = dataFolder.Folder;
        var openButton = new Button { Content = StringTable.pk(), Margin = new Thickness(6, 0, 0, 0) };
        var folderRow = new DockPanel();
        DockPanel.SetDock(openButton, Dock.Right);
        // The open button is added first and docked right, so the read-only folder box fills the
        // rest of the row.
        folderRow.Children.Add(openButton);
        folderRow.Children.Add(folderBox);
        storage.Children.Add(PanelLayout.TightenChildren(folderRow));
        openButton.Click += OnBrowseFolderClick;

        storage.Children.Add(new TextBlock
        {
            Text = StringTable.aCR(),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 0),
        });

        filterView.Bar.Margin = new Thickness(0, 8, 0, 3);
        storage.Children.Add(filterView.Bar);

        // The downloads card is built only when the constructor received a downloads collection.
        if (downloadsList.ItemsSource != null)
        {
            TextBlock countText = null;

            // Shows the empty-list text only while the downloads list has zero items. The null
            // check covers any call made before countText is assigned.
            void refreshCount()
            {
                if (countText != null)
                {
                    countText.Visibility = downloadsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            var stopButtonFactory = new FrameworkElementFactory(typeof(Button));
            stopButtonFactory.SetValue(ContentProperty, StringTable.Sq());
            stopButtonFactory.SetValue(ToolTipProperty, StringTable.aCr());
            stopButtonFactory.SetValue(AutomationProperties.NameProperty, StringTable.aCr());
            stopButtonFactory.SetResourceReference(StyleProperty, StringTable.Lt());
            stopButtonFactory.SetValue(DockPanel.DockProperty, Dock.Right);
            stopButtonFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The stop button is visible only when the bound value is exactly true; false, null or
            // a missing property collapse it.
            stopButtonFactory.SetBinding(VisibilityProperty, new Binding(StringTable.aCS())
            {
                Converter = new FuncValueConverter(value => value is true ? Visibility.Visible : Visibility.Collapsed),
            });
            stopButtonFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnStopDownloadClick));

            var preview = new FrameworkElementFactory(typeof(DockPanel));
            preview.SetValue(HeightProperty, DownloadRowHeight);
            // Without a stopDownload callback the rows get no stop button at all.
            if (stopDownload != null)
            {
                preview.AppendChild(stopButtonFactory);
            }
            var text = new FrameworkElementFactory(typeof(StackPanel));
            var channel = new FrameworkElementFactory(typeof(TextBlock));
            channel.SetBinding(TextBlock.TextProperty, new Binding(StringTable.StringAt213()));
            channel.SetBinding(ToolTipProperty, new Binding(StringTable.StringAt213()));
            channel.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            channel.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.AppendChild(channel);
            var status = new FrameworkElementFactory(typeof(TextBlock));
            status.SetBinding(TextBlock.TextProperty, new Binding(StringTable.aCs()));
            status.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            var progress = PercentBar.CreateTemplate(status);
            progress.SetValue(MarginProperty, new Thickness(0, 1, 0, 0));
            text.AppendChild(progress);
            preview.AppendChild(text);
            downloadsList.ItemTemplate = new DataTemplate { VisualTree = preview };

            // The fixed height 164 holds four 40-unit rows (160) with 4 to spare; any further
            // downloads scroll.
            downloadsList.Height = 164;
            downloadsList.BorderThickness = new Thickness(0);
            downloadsList.Background = Brushes.Transparent;
            ScrollViewer.SetVerticalScrollBarVisibility(downloadsList, ScrollBarVisibility.Auto);

            countText = new TextBlock
            {
                Text = StringTable.aCT(),
                Margin = new Thickness(0, 8, 0, 0),
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Top,
            };
            countText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            ((INotifyCollectionChanged)downloadsList.Items).CollectionChanged += (_, _) => refreshCount();
            refreshCount();

            // The Grid stacks countText over the list. Because countText is not hit-test visible,
            // clicks pass through to the list.
            var streamsHost = new Grid();
            streamsHost.Children.Add(downloadsList);
            streamsHost.Children.Add(countText);
            var streamsCard = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 8, 0, 0),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = StringTable.aCt(),
                            FontWeight = FontWeights.SemiBold,
                            Margin = new Thickness(0, 0, 0, 3),
                        },
                        streamsHost,
                    },
                },
            };
            streamsCard.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
            streamsCard.SetResourceReference(Border.BackgroundProperty, StringTable.LV());
            CornerRadiusThemes.SetCornerResource(streamsCard, StringTable.hp());
            streamsPanel.Children.Add(streamsCard);
        }

        root.Children.Add(recordingsList);

        return root;
    }

    /// <summary>
    /// Re-scans the data folder off the UI thread and shows the result; a
    /// later refresh supersedes one still running, and a refresh that
    /// finishes after the window started closing is dropped.
    /// </summary>
    public async void RefreshListAsync(HashSet<string> activeFiles = null)
    {
        // Example: call 1 takes generation 1 and call 2 takes 2. When scan 1 finishes, 1 != 2, so
        // its rows are dropped and only scan 2 publishes.
        var generation = ++refreshGeneration;

        if (activeFiles != null)
        {
            this.activeFiles = activeFiles;
        }

        // Reads the field into a local, so the background scan uses the set that was current when
        // this call started.
        var files = this.activeFiles;
        List<RecordingItem> rows = await Task.Run(() => dataFolder.ListRecordings(files).ToList());
        if (generation != refreshGeneration || isClosing)
        {
            return;
        }

        // The grouped view is created only while the list has no source. Grouping uses a property
        // path on RecordingItem, and the view wraps the recordings collection.
        if (recordingsList.ItemsSource == null)
        {
            var view = new ListCollectionView(recordings) { GroupDescriptions = { new PropertyGroupDescription(StringTable.JV()) } };
            recordingsList.ItemsSource = view;
        }

        filterView.SetSource(rows);
    }

    /// <summary>
    /// After the main window reconnected its cameras: the list is read again and every preview
    /// tile loads its item anew, so a recording that a tile was still writing plays as it is now.
    /// </summary>
    internal async Task ConnectAsync()
    {
        // The refresh is not awaited, so the scan runs while the tiles reload one after another.
        // Each reload waits for the one before it.
        RefreshListAsync();
        foreach (var tile in tiles)
        {
            await tile.ReloadAsync();
        }
    }

    /// <summary>
    /// The recording's file name; in a tile recording's name the camera id and channel are
    /// replaced by the camera's label when the window was given a way to name channels.
    /// </summary>
    private string GetRecordingName(RecordingItem item)
    {
        var name = item.Name;
        // Looks for 32 hex digits, then one or more non-hex characters, then decimal digits.
        // Example: "<32 hex>_7_clip" yields id and channel 7. When channelName returns "Door",
        // that matched span is replaced, giving "Door_clip".
        var match = Regex.Match(name, "([0-9a-fA-F]{32})[^0-9a-fA-F]+([0-9]+)");
        // A channel number too large for int fails the parse, so the name is kept unchanged. A
        // missing name function or no match also keeps it.
        if (channelName == null || !match.Success
            || !Guid.TryParseExact(match.Groups[1].Value, "N", out var id)
            || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var channel))
        {
            return name;
        }
        var label = channelName(id, channel);
        // A null or empty label keeps the original name; otherwise only the first matched span is
        // replaced.
        return string.IsNullOrEmpty(label) ? name : name.Remove(match.Index, match.Length).Insert(match.Index, label);
    }

    private async Task AddTileAsync(string path, string shown = null)
    {
        // After StopAllTilesAsync has run, no tile is created or loaded.
        if (isClosing)
        {
            return;
        }

        try
        {
            // Demand signals refusal by throwing. The message is shown over the owner if there is
            // one, and nothing is loaded.
            AccessGuard.Demand(StringTable.ro());
        }
        catch (Exception exc)
        {
            MessageDialog.Show(Owner ?? this, MainWindow.DescribeException(exc), StringTable.aWD(),
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null, null, null);
            return;
        }

        int slot;
        // Example: with three tiles, slot 3 creates a fourth. With four tiles and tile 1 selected,
        // tile 1 is loaded again with the new item.
        if (tiles.Count < 4)
        {
            slot = tiles.Count;
        }
        else
        {
            slot = selectedTile;
        }

        // A new tile is needed only when the slot is one past the end. Its handlers capture this
        // call's slot, so each tile reports its own index.
        if (slot == tiles.Count)
        {
            var frame = new CameraTile(libVlc);
            tiles.Add(frame);
            tilesGrid.Children.Add(frame);
            frame.Selected += () =>
            {
                selectedTile = slot;
                HighlightSelectedTile();
            };
            frame.Expanded += () =>
            {
                // Expanding the tile that is already expanded returns to the shared grid.
                expandedTile = expandedTile == slot ? -1 : slot;
                LayoutTiles();
            };
        }
        selectedTile = slot;
        // Loading always leaves expanded mode and selects the loading tile, so the new item is
        // visible.
        expandedTile = -1;
        LayoutTiles();

        // When no name is given, the tile shows the file name without its extension.
        await tiles[slot].LoadAsync(path, shown ?? Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>
    /// Marks the selected tile with the accent border; the others get the
    /// plain border.
    /// </summary>
    private void HighlightSelectedTile()
    {
        for (var i = 0; i < tiles.Count; i++)
        {
            // Resource references rather than fixed brushes keep the border following theme
            // changes.
            tiles[i].SetResourceReference(Border.BorderBrushProperty,
                i == selectedTile ? StringTable.oc() : StringTable.StringAt330());
        }
    }

    /// <summary>
    /// Lays the tiles out two by two; a single tile, or the expanded one,
    /// fills the whole area while the others are hidden.
    /// </summary>
    private void LayoutTiles()
    {
        // Example: three tiles with none expanded give a 2×2 grid, and tile 2 goes to row 2/2=1,
        // column 2%2=0. With expandedTile 1, every tile sits at 0,0 and all but tile 1 are
        // collapsed.
        var single = tiles.Count <= 1 || expandedTile >= 0;
        tilesGrid.RowDefinitions.Clear();
        tilesGrid.ColumnDefinitions.Clear();

        var columns = single ? 1 : 2;
        for (var i = 0; i < (single ? 1 : 2); i++)
        {
            tilesGrid.RowDefinitions.Add(new RowDefinition());
            tilesGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        for (var i = 0; i < tiles.Count; i++)
        {
            var cell = tiles[i];
            cell.Visibility = expandedTile >= 0 && expandedTile != i ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetRow(cell, single ? 0 : i / columns);
            Grid.SetColumn(cell, single ? 0 : i % columns);
        }

        HighlightSelectedTile();
    }

    /// <summary>
    /// Closing the window stops the video playback first: the per-tile
    /// stops run off the UI thread, only after which the window really
    /// closes.
    /// </summary>
    private async void OnClosing(object sender, CancelEventArgs e)
    {
        // On the first Closing, isClosing is false, so the close is cancelled while the tiles
        // stop. The Close() call then raises Closing again; this time isClosing is true, nothing
        // cancels, and the window closes.
        if (isClosing)
        {
            return;
        }

        e.Cancel = true;
        await StopAllTilesAsync();
        Close();
    }

    /// <summary>
    /// Public so a host can stop playback without closing the window. Afterwards AddTileAsync
    /// refuses and pending refreshes are dropped. Stopped tiles stay in the tiles list and the
    /// grid.
    /// </summary>
    public async Task StopAllTilesAsync()
    {
        if (isClosing)
        {
            return;
        }

        // Set before the first await, so a second call returns at once instead of stopping the
        // tiles twice.
        isClosing = true;
        foreach (var player in tiles)
        {
            await player.StopAsync();
        }
    }

    private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = StringTable.aCq(),
                InitialDirectory = dataFolder.Folder,
            };
            if (dialog.ShowDialog(Owner) == true)
            {
                // The box is filled from dataFolder.Folder rather than from the dialog, so it
                // shows whatever SetFolder stored.
                dataFolder.SetFolder(dialog.FolderName);
                folderBox.Text = dataFolder.Folder;
                folderBox.ToolTip = dataFolder.Folder;
                RefreshListAsync();
            }
        }
        catch (Exception exc)
        {
            // Only the exception's type name goes to the audit record; the described exception is
            // shown to the user.
            CaltaRio.App.App.Audit.Record(StringTable.aCw(), StringTable.StringAt299(), null, exc.GetType().Name, null, null);
            MessageDialog.Show(Owner ?? this, MainWindow.DescribeException(exc), StringTable.aCX(),
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null, null, null);
        }
    }

    /// <summary>
    /// Opens the double-clicked recording in a preview tile.
    /// </summary>
    private async void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement walks up from the clicked element to its ListBoxItem. Double-clicks
        // on a group header or empty space yield null and are left unhandled.
        var item = ItemsControl.ContainerFromElement(recordingsList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item?.DataContext is RecordingItem recording)
        {
            e.Handled = true;
            await AddTileAsync(recording.Path, GetRecordingName(recording));
        }
    }

    private async void OnOpenItemClick(object sender, RoutedEventArgs e)
    {
        // The click is marked handled before the item check, so it doesn't bubble further even
        // when the DataContext isn't a recording.
        e.Handled = true;
        if (((FrameworkElement)sender).DataContext is RecordingItem recording)
        {
            await AddTileAsync(recording.Path, GetRecordingName(recording));
        }
    }

    private object GetRowText(object item)
    {
        // Rows show the labelled name in display form; anything that isn't a recording gets the
        // fallback string.
        return item is RecordingItem recording ? FormatDisplayName(GetRecordingName(recording)) : StringTable.StringAt2();
    }

    private object GetRowToolTip(object item)
    {
        // Tooltip: the labelled name, a separator, then the full path. Non-recordings get null,
        // which shows no tooltip.
        return item is RecordingItem recording ? GetRecordingName(recording) + StringTable.StringAt198() + recording.Path : null;
    }

    private void OnStopDownloadClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (((FrameworkElement)sender).DataContext is DownloadItem download)
        {
            // Ignored when the window was created without a stop callback, though the button is
            // not built in that case anyway.
            stopDownload?.Invoke(download);
        }
    }

    private string[] GetSearchTerms(RecordingItem item)
    {
        // Search matches the labelled name as well as the day and the raw path, so a camera label
        // finds its files.
        return new[] { GetRecordingName(item), item.Day, item.Path };
    }

    /// <summary>
    /// Rewrites the last part of a recording name into display form and puts
    /// it in front of the remaining parts; names that do not match pass
    /// through unchanged.
    /// </summary>
    internal static string FormatDisplayName(string name)
    {
        // First removes every match of one pattern and splits on a separator. The last part must
        // then match a second pattern. Split returns at least one part, so parts[^1] always
        // exists, but a name with a single part is returned unchanged.
        var parts = Regex.Replace(name, StringTable.aCU(), StringTable.StringAt2()).Split(StringTable.aCu());
        var match = Regex.Match(parts[^1], StringTable.aCV());
        if (parts.Length < 2 || !match.Success)
        {
            return name;
        }
        // Groups 1–3 are joined with one separator. If group 4 matched, a prefix and groups 4–6
        // follow, joined the same way. Then come another separator and every earlier part in its
        // original order.
        var kept = $"{match.Groups[1].Value}{StringTable.EN()}{match.Groups[2].Value}{StringTable.EN()}{match.Groups[3].Value}";
        var suffix = match.Groups[4].Success
            ? $"{StringTable.px()}{match.Groups[4].Value}{StringTable.EN()}{match.Groups[5].Value}{StringTable.EN()}{match.Groups[6].Value}"
            : StringTable.StringAt2();
        return kept + suffix + StringTable.StringAt11() + string.Join(StringTable.StringAt11(), parts[..^1]);
    }

    /// <summary>
    /// Turns a delegate into a one-way converter; ConvertBack throws, so it suits only bindings
    /// that never write back.
    /// </summary>
    private sealed class FuncValueConverter : IValueConverter
    {
        private readonly Func<object, object> convert;

        public FuncValueConverter(Func<object, object> value)
        {
            convert = value;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return convert(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// One preview tile: a video surface or a still image above a strip with
    /// a pause button, a seek slider and the shown name.
    /// </summary>
    private sealed class CameraTile : Border
    {
        private readonly LibVLC libVlc;
        private readonly MediaPlayer player;
        private readonly HwndVideoView video;
        private readonly Image still;
        private readonly TextBlock info;
        /// <summary>
        /// Allows one LoadAsync or StopAsync at a time in this tile, so a stop never disposes the
        /// player while a load is using it.
        /// </summary>
        private readonly SemaphoreSlim layoutGate = new(1);
        /// <summary>
        /// Raised by every load request and by StopAsync; a load whose number is no longer current
        /// gives up after getting the gate.
        /// </summary>
        private long loadGeneration;
        private bool stopped;
        private DateTime lastExpand;
        /// <summary>
        /// Last item requested, stored before loading finishes, so ReloadAsync repeats it even
        /// after a failed load.
        /// </summary>
        private (string Path, string Shown)? loaded;

        public event Action Selected;

        public event Action Expanded;

        private void RequestExpand()
        {
            // Requests less than 200 ms after the last accepted one are ignored. Because Expanded
            // toggles the state, two accepted requests in a row would undo each other.
            if ((DateTime.UtcNow - lastExpand).TotalMilliseconds < 200)
            {
                return;
            }

            lastExpand = DateTime.UtcNow;
            Expanded?.Invoke();
        }

        /// <summary>True while playing with at least one picture displayed.</summary>
        public bool HasFrames
        {
            get
            {
                // Reading player.Media gives a Media wrapper that is disposed after its statistics
                // are read. Without media the picture count counts as 0.
                using var media = player.Media;
                return player.IsPlaying && (media?.Statistics.DisplayedPictures ?? 0) > 0;
            }
        }

        public CameraTile(LibVLC vlc)
        {
            still = new Image
            {
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed,
            };
            info = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            libVlc = vlc;
            player = new MediaPlayer(vlc);
            video = new HwndVideoView
            {
                MediaPlayer = player,
                Visibility = Visibility.Collapsed,
            };
            Background = Brushes.Black;
            BorderThickness = new Thickness(2);
            Margin = new Thickness(3, 3, 3, 3);
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Child = grid;
            // The video view and the still image share row 0; LoadAsync makes only one of them
            // visible. Row 1 holds the strip, sized to its content.
            grid.Children.Add(video);
            grid.Children.Add(still);
            var strip = new DockPanel();
            strip.SetResourceReference(BackgroundProperty, StringTable.LV());
            Grid.SetRow(strip, 1);
            grid.Children.Add(strip);

            var pauseButton = new Button
            {
                Content = StringTable.aWb(),
                Width = 33,
                Padding = new Thickness(0),
                ToolTip = StringTable.aWC(),
            };
            pauseButton.Click += OnPauseClick;
            strip.Children.Add(pauseButton);
            // The slider's 0–1 range matches the player's fractional Position, so 0.5 seeks to the
            // middle. The seek is applied only when a drag ends and the media is seekable.
            var seekSlider = new Slider { Minimum = 0, Maximum = 1, Width = 100 };
            seekSlider.AddHandler(Thumb.DragCompletedEvent,
                new DragCompletedEventHandler((_, _) =>
                {
                    if (player.IsSeekable)
                    {
                        player.Position = (float)seekSlider.Value;
                    }
                }));
            strip.Children.Add(seekSlider);
            strip.Children.Add(info);
            video.PreviewMouseLeftButtonDown += OnVideoMouseDown;
            video.MouseDoubleClick += OnVideoDoubleClick;
            MouseLeftButtonDown += OnTileMouseDown;

            // LibVLC raises this event off the UI thread, so OnPlayerError only queues the UI
            // update.
            player.EncounteredError += OnPlayerError;
        }

        /// <summary>
        /// Loads a clip or still image into this tile under the tile's gate;
        /// a newer load or a stop makes an older, still waiting load give up.
        /// </summary>
        public async Task LoadAsync(string path, string shown)
        {
            // Example: load A takes 1 and waits; load B takes 2. When A gets the gate, 1 != 2, so
            // it returns and B runs. A StopAsync in between makes both give up.
            var own = Interlocked.Increment(ref loadGeneration);
            await layoutGate.WaitAsync();
            try
            {
                if (stopped || own != loadGeneration)
                {
                    return;
                }
                loaded = (path, shown);

                // Stop runs on a worker thread because it can block. The tile shows the new name
                // only once the previous media has stopped.
                await Task.Run(player.Stop);
                info.Text = shown;
                info.ToolTip = shown + StringTable.StringAt198() + path;
                info.SetResourceReference(TextBlock.ForegroundProperty, StringTable.En());

                // The extension is lowercased, including the leading dot that GetExtension
                // returns, before the image set is checked.
                if (ClipNaming.ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                {
                    video.Visibility = Visibility.Collapsed;
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the bitmap doesn't keep the
                    // file open. A relative path makes new Uri throw, and that error is shown in
                    // the tile.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.UriSource = new Uri(path);
                    bitmap.EndInit();
                    still.Source = bitmap;
                    still.Visibility = Visibility.Visible;
                }
                else
                {
                    still.Visibility = Visibility.Collapsed;
                    video.Visibility = Visibility.Visible;
                    // The Media wrapper is disposed once Play has been called. A false return from
                    // Play becomes an exception, so it goes down the same failure path.
                    using var media = new Media(libVlc, path, FromType.FromPath);
                    if (!player.Play(media))
                    {
                        throw new IOException(StringTable.ResourceText5929());
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are recorded and shown in the tile's name line and are not rethrown, so
                // callers awaiting LoadAsync never see them. The finally block releases the gate
                // even on the early return.
                CaltaRio.App.App.Audit.Record(StringTable.ResourceText5930(), StringTable.StringAt299(), null, exc.GetType().Name, null, null);
                StatusText.SetStatus(info, MainWindow.DescribeException(exc), StatusTone.Failure, true);
            }
            finally
            {
                layoutGate.Release();
            }
        }

        /// <summary>Loads the item shown last again; a tile that never loaded one stays as it is.</summary>
        public Task ReloadAsync()
        {
            // Once the tile is stopped, the reload reaches LoadAsync and returns without loading.
            return loaded is { } item ? LoadAsync(item.Path, item.Shown) : Task.CompletedTask;
        }

        /// <summary>
        /// Disposes the tile permanently once playback has stopped off
        /// the UI thread (<see cref="MediaPlayer.Stop"/> can block). The
        /// LibVLC engine itself stays with the window.
        /// </summary>
        public async Task StopAsync()
        {
            // The flag and the generation change before waiting for the gate, so a load queued
            // behind it gives up. After this the tile cannot play again.
            stopped = true;
            ++loadGeneration;
            await layoutGate.WaitAsync();
            try
            {
                await Task.Run(player.Stop);
                // The view is detached from the player before either is disposed.
                video.MediaPlayer = null;
                video.Dispose();
                player.Dispose();
            }
            finally
            {
                layoutGate.Release();
            }
        }

        private void OnPauseClick(object sender, RoutedEventArgs e)
        {
            // LibVLC's Pause toggles, so the same button also resumes.
            player.Pause();
        }

        private void OnVideoMouseDown(object sender, MouseButtonEventArgs e)
        {
            Selected?.Invoke();
        }

        private void OnVideoDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RequestExpand();
        }

        private void OnTileMouseDown(object sender, MouseButtonEventArgs e)
        {
            Selected?.Invoke();

            if (e.ClickCount == 2 && e.OriginalSource is not Button)
            {
                RequestExpand();
            }
        }

        private void OnPlayerError(object sender, EventArgs e)
        {
            // Queues the message on the tile's dispatcher because the error arrives on a LibVLC
            // thread.
            Dispatcher.BeginInvoke(new Action(ShowPlaybackError));
        }

        /// <summary>
        /// Shows a playback failure in the tile's name line unless the tile
        /// has been stopped.
        /// </summary>
        private void ShowPlaybackError()
        {
            if (!stopped)
            {
                // The error text stays until the next load, which resets the text and the colour.
                info.Text = StringTable.aWc();
                info.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
            }
        }
    }
}
