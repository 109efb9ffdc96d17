/*
 * Shows stored detections a page at a time in a read-only grid, with a filter row, a summary line
 * and toolbar above it, and a pager and status lines below. Every change that affects the list
 * goes through Reset, which drops the page cursors and calls ReloadAsync. Reloads read the store
 * on a worker thread, and a generation counter lets only the newest reload fill the grid. Paging
 * keeps one cursor per visited page, taken from the last row shown, so Previous reuses a saved
 * cursor and Next appends a new one. Searching, exporting, clearing days and deleting rows run
 * their store work off the UI thread and show failures in the status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using App.Cameras;
using App.Licensing;
using Attendance;
using CaltaRio.App;
using Core;
using D;
using Localization;
using Microsoft.Data.Sqlite;
using Support;

namespace App.Charting
{
    internal sealed partial class DetectionPanel : DockPanel
    {
        /// <summary>
        /// Each click resets paging and reloads, because the set of matching rows changes.
        /// </summary>
        private readonly CheckBox primaryFilter = new() { Content = StringTable.StringAt1643(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        /// <summary>
        /// This is the grid's ItemsSource; ReloadAsync clears it and refills it with at most
        /// PageLimit rows.
        /// </summary>
        private readonly ObservableCollection<DetectionRow> rows = [];
        private readonly TextBlock statusText = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock summaryText = new() { Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        private readonly RetentionMonitor module;
        private readonly DateRangeFilter dateRange = new(true);
        /// <summary>
        /// RunDeleteAsync reads this box: ticked by default, it also deletes the picture file of
        /// each removed row.
        /// </summary>
        private readonly CheckBox secondaryFilter = new() { Content = StringTable.StringAt1594(), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        private readonly TextBlock footerText = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// ReloadAsync asks the store for one row more than this, to learn whether a next page
        /// exists.
        /// </summary>
        public const int PageLimit = 200;

        /// <summary>
        /// Holds the cursor for each visited page by index. Entry 0 is null for the first page, and
        /// Reset restores that single entry.
        /// </summary>
        private readonly List<(long Newest, long Oldest)?> pageCursors = [null];
        /// <summary>
        /// Set from the last shown row when the store returned more than PageLimit rows, otherwise
        /// null. StepPage stores it when the user moves onto a page not yet visited.
        /// </summary>
        private (long Newest, long Oldest)? nextCursor;
        private int pageIndex;
        /// <summary>
        /// These totals come from the last reload that recounted; a reload without recount leaves
        /// them and the summary line unchanged.
        /// </summary>
        private int loadedCount;
        private int unseenCount;
        private readonly Button previousButton = new()
        {
            Content = StringTable.StringAt1644(),
            MinWidth = 36,
            ToolTip = StringTable.StringAt1645()
        };
        private readonly Button nextButton = new()
        {
            Content = StringTable.StringAt1646(),
            MinWidth = 36,
            ToolTip = StringTable.StringAt1647()
        };
        private readonly TextBlock pageText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly FrameworkElement pager;
        /// <summary>
        /// Kept so RunDeleteAsync can read the grid's selection.
        /// </summary>
        private DataGrid grid;
        /// <summary>
        /// Debounces filter edits: each change restarts this 300 ms timer and only its tick resets,
        /// so a burst of edits leads to one reload.
        /// </summary>
        private readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Incremented at the start of each ReloadAsync; a reload whose number is no longer current
        /// discards its result.
        /// </summary>
        private int reloadGeneration;

        /// <summary>
        /// Builds the whole panel in code (pager, grid columns, filter row, toolbar and footer),
        /// wires their events, and then loads the first page. The owner window is the parent of the
        /// dialogs that the range, delete and export buttons open.
        /// </summary>
        public DetectionPanel(RetentionMonitor module, Window owner)
        {
            this.module = module;
            Margin = new Thickness(0, 14, 0, 0);

            DockPanel bottom = new() { LastChildFill = true };
            DockPanel.SetDock(previousButton, Dock.Left);
            DockPanel.SetDock(nextButton, Dock.Right);
            bottom.Children.Add(previousButton);
            bottom.Children.Add(nextButton);
            bottom.Children.Add(pageText);
            // The two buttons sit at the edges and the page number fills the middle, because a
            // DockPanel with LastChildFill gives the last child the remaining space.
            pager = PanelLayout.TightenChildren(bottom);

            previousButton.Click += (_, _) => StepPage(-1);
            nextButton.Click += (_, _) => StepPage(1);
            refreshTimer.Tick += (_, _) =>
            {
                // The timer is stopped first so that one tick leads to one reset, instead of a
                // reset every 300 ms.
                refreshTimer.Stop();
                Reset();
            };

            DataGrid dataGrid = new()
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                CanUserAddRows = false,
                ItemsSource = rows,
            };
            DataGridHelper.ApplyDataGridStyles(dataGrid, null, false, true);
            grid = dataGrid;
            // PreviewKeyDown sees keys before the grid does. Page Down and Page Up change the page
            // instead of scrolling, but only while the matching button is enabled; otherwise the
            // grid handles them as usual.
            dataGrid.PreviewKeyDown += (_, key) =>
            {
                if (key.Key == Key.PageDown && nextButton.IsEnabled)
                {
                    StepPage(1);
                    key.Handled = true;
                    return;
                }
                if (key.Key == Key.PageUp && previousButton.IsEnabled)
                {
                    StepPage(-1);
                    key.Handled = true;
                    return;
                }
                // R with no modifier marks the selected rows seen without waiting; R with Shift or
                // Ctrl passes through to the grid.
                if (key.Key == Key.R && Keyboard.Modifiers == ModifierKeys.None)
                {
                    key.Handled = true;
                    _ = MarkSeenAsync(dataGrid.SelectedItems.OfType<DetectionRow>().ToArray());
                }
            };

            FrameworkElementFactory openFactory = new(typeof(Button));
            openFactory.SetValue(ContentControl.ContentProperty, StringTable.StringAt1179());
            openFactory.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringAt1536());
            // The button is not focusable, so clicking it does not take keyboard focus away from
            // the grid and the grid's key shortcuts keep working.
            openFactory.SetValue(UIElement.FocusableProperty, false);
            openFactory.SetResourceReference(Control.ForegroundProperty, StringTable.StringAt1537());
            openFactory.SetValue(FrameworkElement.ToolTipProperty, StringTable.StringAt1538());
            openFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(async (sender, click) =>
            {
                // Marked handled so the click does not also bubble up to the grid.
                click.Handled = true;
                if ((sender as FrameworkElement)?.DataContext is DetectionRow row)
                {
                    await OpenRowAsync(row);
                }
            }));
            dataGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = openFactory }, Width = 30, CanUserResize = false, CanUserSort = false });

            FrameworkElementFactory detailFactory = new(typeof(Button));
            detailFactory.SetValue(ContentControl.ContentProperty, StringTable.StringAt1180());
            detailFactory.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringAt1536());
            detailFactory.SetValue(UIElement.FocusableProperty, false);
            // The enabled state and tooltip are bound one-way to row properties. ShowOnDisabled
            // lets the tooltip appear while the button is disabled.
            detailFactory.SetBinding(UIElement.IsEnabledProperty, new Binding(StringTable.StringAt1539()) { Mode = BindingMode.OneWay });
            detailFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(StringTable.StringAt1540()) { Mode = BindingMode.OneWay });
            detailFactory.SetValue(ToolTipService.ShowOnDisabledProperty, true);
            detailFactory.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, click) =>
            {
                click.Handled = true;
                if ((sender as FrameworkElement)?.DataContext is DetectionRow row)
                {
                    ShowDetail(row);
                }
            }));
            dataGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = detailFactory }, Width = 30, CanUserResize = false, CanUserSort = false });

            // The cell text style builds on the application's TextBlock style and adds ellipsis
            // trimming and a font weight bound to each row.
            Style rowStyle = new(typeof(TextBlock), (Style)Application.Current.FindResource(typeof(TextBlock)));
            rowStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            rowStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, new Binding(StringTable.StringAt1648())));

            // Adds a text column bound one-way to a row property, and returns it so the caller can
            // give it a different style.
            DataGridTextColumn AddColumn(string header, string path, DataGridLength width)
            {
                DataGridTextColumn column = new()
                {
                    Header = header,
                    Binding = new Binding(path) { Mode = BindingMode.OneWay },
                    Width = width,
                    ElementStyle = rowStyle,
                };
                dataGrid.Columns.Add(column);
                return column;
            }

            AddColumn(StringTable.StringAt961(), StringTable.StringAt861(), 80);
            AddColumn(StringTable.StringAt548(), StringTable.StringAt548(), new DataGridLength(1, DataGridLengthUnitType.Star));
            AddColumn(StringTable.StringAt717(), StringTable.StringAt1543(), 220);
            DataGridTextColumn detail = AddColumn(StringTable.StringAt563(), StringTable.StringAt1544(), 160);
            // The detail column's style derives from rowStyle, so it keeps the trimming and weight
            // and adds a bound tooltip.
            Style detailStyle = new(typeof(TextBlock), rowStyle);
            detailStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(StringTable.StringAt1649())));
            detail.ElementStyle = detailStyle;
            AddColumn(StringTable.StringAt864(), StringTable.StringAt214(), new DataGridLength(1.4, DataGridLengthUnitType.Star));
            AddColumn(StringTable.StringAt1069(), StringTable.StringAt227(), 90);
            DataGridHelper.AttachRowActions<DetectionRow>(dataGrid, StringTable.StringAt1545(), OpenRowAsync, null, null, null, OpenRowAsync);

            // The detail item is added only if the grid already has a context menu at this point.
            if (dataGrid.ContextMenu is { } menu)
            {
                MenuItem detailItem = new() { Header = StringTable.StringAt1650() };
                detailItem.Click += (_, _) =>
                {
                    if (dataGrid.SelectedItem is DetectionRow row)
                    {
                        ShowDetail(row);
                    }
                };
                menu.Items.Add(detailItem);
            }

            Button rangeButton = new() { Content = StringTable.StringAt1651(), MinWidth = 110 };
            rangeButton.Click += async (_, _) => await ClearRangeAsync(owner, rangeButton);
            // A change of days resets at once, while other filter changes wait for the debounce
            // timer.
            dateRange.DaysChanged += Reset;
            dateRange.Changed += () =>
            {
                refreshTimer.Stop();
                refreshTimer.Start();
            };
            StackPanel left = new() { Children = { dateRange } };
            Button deleteButton = new() { Content = StringTable.StringAt1626(), MinWidth = 120, Margin = new Thickness(8, 0, 0, 0) };
            deleteButton.Click += async (_, _) =>
            {
                if (ButtonCancel.TryCancel(deleteButton))
                {
                    return;
                }
                await RunDeleteAsync(owner, deleteButton);
            };
            primaryFilter.Click += (_, _) => Reset();
            Button searchButton = new() { Content = StringTable.StringAt1652(), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
            searchButton.Click += async (_, _) => await SearchAsync(searchButton);
            Button exportButton = new() { Content = StringTable.SaveText(), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            exportButton.Click += async (_, _) =>
            {
                // A second click while an export runs cancels it.
                if (ButtonCancel.TryCancel(exportButton))
                {
                    return;
                }
                await ExportAsync(owner, exportButton);
            };

            StackPanel toolbar = new()
            {
                Orientation = Orientation.Horizontal,
                Children = { primaryFilter, searchButton, exportButton, secondaryFilter, deleteButton }
            };
            // A spacer 8 wide separates the range-clearing button from the other tools.
            toolbar.Children.Add(new Border { Width = 8 });
            toolbar.Children.Add(rangeButton);

            DockPanel header = new() { Margin = new Thickness(0, 8, 0, 0) };
            summaryText.Margin = new Thickness(0);
            summaryText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The toolbar is docked right and added first, so the summary text gets the width that
            // is left and trims with an ellipsis.
            DockPanel.SetDock(toolbar, Dock.Right);
            header.Children.Add(toolbar);
            header.Children.Add(summaryText);
            PanelLayout.TightenChildren(header);

            footerText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            footerText.TextWrapping = TextWrapping.NoWrap;
            footerText.TextTrimming = TextTrimming.CharacterEllipsis;
            footerText.VerticalAlignment = VerticalAlignment.Center;
            footerText.Margin = new Thickness(0, 0, 14, 0);

            Grid content = DataGridHelper.CreateEmptyStateGrid(dataGrid, StringTable.StringAt1616());
            // The fixed pager width leaves the rest of the footer to the filter text, which trims
            // instead of wrapping.
            pager.Width = 360;
            pager.Margin = new Thickness(0);
            DockPanel footer = new() { Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(pager, Dock.Right);
            footer.Children.Add(pager);
            footer.Children.Add(footerText);

            // The top and bottom parts are added before content, which comes last and therefore
            // fills the space between them.
            DockPanel.SetDock(left, Dock.Top);
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(statusText, Dock.Bottom);
            DockPanel.SetDock(footer, Dock.Bottom);
            content.Margin = new Thickness(0, 8, 0, 0);
            Children.Add(left);
            Children.Add(header);
            Children.Add(statusText);
            Children.Add(footer);
            Children.Add(content);

            // Loads the first page and the camera list at once; the camera list is fetched again
            // each time the panel is loaded.
            Reset();
            RefreshOptions();
            Loaded += (_, _) => RefreshOptions();
        }

        /// <summary>
        /// Returns to the first page with a recount; filter changes, searches, deletions and range
        /// clears all take this path. The reload is not awaited, and ReloadAsync shows its own
        /// store errors.
        /// </summary>
        public void Reset()
        {
            pageCursors.Clear();
            pageCursors.Add(null);
            pageIndex = 0;
            _ = ReloadAsync(true);
        }

        /// <summary>
        /// Moves the page index by delta and reloads without a recount, since paging does not
        /// change the totals. Stepping from index 1 to index 2 while two cursors are stored appends
        /// nextCursor as the third; going back and then forward again reuses that stored cursor. A
        /// negative index does nothing, and neither does a forward step while Next is disabled.
        /// </summary>
        private void StepPage(int delta)
        {
            int page = pageIndex + delta;
            if (page < 0 || delta > 0 && !nextButton.IsEnabled)
            {
                return;
            }
            if (page == pageCursors.Count)
            {
                pageCursors.Add(nextCursor);
            }
            pageIndex = page;
            _ = ReloadAsync(false);
        }

        /// <summary>
        /// Counts the matching rows on a worker thread, then resets the grid and refreshes the main
        /// window before reporting the count. A count of zero is shown in a neutral tone and any
        /// other count as a success. The query and store are taken before the worker starts, so
        /// later filter edits do not change this search.
        /// </summary>
        private async Task SearchAsync(Button button)
        {
            var query = BuildQuery();
            var store = Store;
            using (ButtonActivity.Begin(button, true))
            {
                try
                {
                    int count = await Task.Run(() => store.CountMatchingCapped(query));
                    Reset();
                    await RefreshMainWindowAsync();
                    string text = count != 0
                        ? StringTable.StringAt5537() + count.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider) + StringTable.StringAt5538()
                        : StringTable.StringAt5539();
                    StatusText.SetStatus(statusText, text, count == 0 ? StatusTone.Neutral : StatusTone.Success, true);
                }
                catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
                {
                    StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                }
            }
        }

        /// <summary>
        /// Writes the summary of the detections the filter row selects (the store's Summarize) as a
        /// workbook, PDF or web page, by the extension chosen, and opens it.
        /// </summary>
        private async Task ExportAsync(Window owner, Button button)
        {
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                Filter = ReportBuilder.ExportFilter,
                FileName = dateRange.FileRange,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }
            // The query is built after the dialog closes, so it uses the filter as it stands at
            // that moment.
            EventQuery query = BuildQuery();
            // The report is titled by the filter, or by its days when no filter is set (the title
            // also names the workbook's first sheet, which cannot be empty).
            string filter = dateRange.BuildFilterText();
            string title = filter.Length > 0 ? filter : dateRange.FileRange;
            EventStore store = Store;
            SummaryReport report;
            using (ButtonActivity.Begin(button, true))
            {
                try
                {
                    report = await Task.Run(() => store.Summarize(query, title, DateTime.Now, Array.Empty<CountEntry>(), 0));
                }
                catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
                {
                    StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                    return;
                }
            }
            // Writing is handed to ReportExporter together with the button and status line; its
            // message names only the chosen file, not its folder.
            await ReportExporter.ExportAsync(report, dialog.FileName, true, button, statusText,
                _ => StringTable.StringAt3843() + Path.GetFileName(dialog.FileName) + StringTable.StringAt380());
        }

        /// <summary>
        /// Removes the chosen days from the store through DeleteRange after a confirmation that
        /// states their count. The count uses only the days with TimeWindow.Any, not the hours,
        /// camera, words or unseen box, just as DeleteRange takes only the two dates.
        /// </summary>
        private async Task ClearRangeAsync(Window owner, Button button)
        {
            DateOnly from = dateRange.From;
            DateOnly to = dateRange.To;
            // A single day is named once; a span names both ends in the same date format.
            string range = from != to
                ? StringTable.StringAt5540() + from.ToString(StringTable.StringAt1312()) + StringTable.StringAt1222() + to.ToString(StringTable.StringAt1312())
                : StringTable.StringAt5541() + from.ToString(StringTable.StringAt1312());
            int count = await Task.Run(() => Store.CountMatchingCapped(new EventQuery(from, to, TimeWindow.Any)));
            if (count == 0)
            {
                StatusText.SetStatus(statusText, StringTable.StringAt5542() + range + StringTable.StringAt380(), StatusTone.Neutral, true);
                return;
            }
            // Counts above 10000 are shown as a prefix plus 10000, so 12500 matching rows read as
            // the prefix followed by 10000.
            string countText = count <= 10000
                ? count.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider)
                : StringTable.StringAt1658() + 10000.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider);
            string question = StringTable.StringAt953() + countText + StringTable.StringAt5543() + range + StringTable.StringAt5544();
            if (!MessageDialog.Confirm(owner, question, StringTable.StringAt5545()))
            {
                return;
            }
            using (ButtonActivity.Begin(button, true))
            {
                try
                {
                    // The deletion runs on a worker thread. The grid then resets, and the audit
                    // log records both dates and the number removed.
                    int removed = await Task.Run(() => Store.DeleteRange(from, to));
                    Reset();
                    StatusText.SetStatus(statusText,
                        StringTable.StringAt956() + removed.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider) + StringTable.StringAt5546(),
                        StatusTone.Success, true);
                    CaltaRio.App.App.Audit.Record(StringTable.StringAt5547(), StringTable.StringAt5548(), null, null,
                        from.ToString(StringTable.StringAt1192()) + StringTable.StringAt5549() + to.ToString(StringTable.StringAt1192()) + StringTable.StringAt442() + removed,
                        null);
                }
                catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
                {
                    StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                }
            }
        }

        /// <summary>
        /// Marks the row seen without awaiting, so the store write and reload do not hold up
        /// opening the entry, then hands the entry to the module. Any failure other than running
        /// out of memory goes to the status line.
        /// </summary>
        private async Task OpenRowAsync(DetectionRow row)
        {
            _ = MarkSeenAsync(new SingleItemList<DetectionRow>(row));
            try
            {
                await module.ProcessEntryAsync(row.Entry);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }

        private async Task MarkSeenAsync(IReadOnlyCollection<DetectionRow> selected)
        {
            // Rows already seen, and rows without a positive Id, are skipped; if none remain,
            // nothing is written or reloaded.
            long[] ids = selected.Where(row => !row.Entry.Seen && row.Id > 0).Select(row => row.Id).ToArray();
            if (ids.Length == 0)
            {
                return;
            }
            var store = Store;
            try
            {
                // The store write runs on a worker thread; if it fails, the method stops after the
                // status message without reloading.
                await Task.Run(() => store.MarkSeen(ids));
            }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
                return;
            }
            // A reload with recount rebuilds the rows from the store, so the bold rows and the
            // unseen total follow the change, and then the main window is refreshed.
            await ReloadAsync(true);
            await RefreshMainWindowAsync();
        }

        /// <summary>The detection store in the data folder.</summary>
        private static EventStore Store => EventStore.Open2(StoragePaths.Data);

        /// <summary>The date range, hours, camera and words of the filter row; the first check box keeps unseen rows only.</summary>
        private EventQuery BuildQuery() =>
            new(dateRange.From, dateRange.To, dateRange.Hours, dateRange.Camera, null, false, dateRange.Search.Text.Trim(), primaryFilter.IsChecked == true);

        /// <summary>
        /// Loads the current page (one row more than a page tells whether a next page exists);
        /// with <paramref name="recount"/> the totals in the summary line are counted again.
        /// </summary>
        private async Task ReloadAsync(bool recount)
        {
            // The generation is taken before any await, so the check after the store calls can
            // tell whether a later reload started in the meantime.
            int generation = ++reloadGeneration;
            EventQuery query = BuildQuery();
            (long, long)? cursor = pageCursors[pageIndex];
            EventStore store = Store;
            try
            {
                // The three reads run one after another on one worker thread; without recount the
                // totals come back as -1 and are not used. The second count is the same query
                // limited to unseen rows.
                var (page, total, unseen) = await Task.Run(() => (
                    store.Page(query, cursor, PageLimit + 1),
                    recount ? store.CountMatchingCapped(query) : -1,
                    recount ? store.CountMatchingCapped(query with { UnseenOnly = true }) : -1));
                // A newer reload has started meanwhile: its result wins.
                if (generation != reloadGeneration)
                {
                    return;
                }
                rows.Clear();
                // Only the first PageLimit rows are shown; the extra row is there only to detect a
                // further page.
                foreach (var (id, entry) in page.Take(PageLimit))
                {
                    rows.Add(new DetectionRow { Id = id, Entry = entry });
                }
                // With 201 rows back, index 199 (the last row shown) gives the cursor as its date
                // key and Id, and Next is enabled. With 150 rows back the cursor is null and Next
                // is disabled.
                nextCursor = page.Count > PageLimit ? (EventStore.DateToKey(page[PageLimit - 1].Event.At), page[PageLimit - 1].Id) : null;
                nextButton.IsEnabled = page.Count > PageLimit;
                previousButton.IsEnabled = pageIndex > 0;
                // The page number shown counts from one.
                pageText.Text = (pageIndex + 1).ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider);
                if (recount)
                {
                    loadedCount = total;
                    unseenCount = unseen;
                    summaryText.Text = loadedCount.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider) + StringTable.StringAt11() + unseenCount.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider);
                }
                // The footer shows the current filter text after every reload, whether or not it
                // recounted.
                footerText.Text = dateRange.BuildFilterText();
            }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }

        /// <summary>Offers the cameras that have detections in the chosen days.</summary>
        private void RefreshOptions()
        {
            try
            {
                // Unlike the other store calls this one runs on the UI thread, and its query uses
                // only the days with TimeWindow.Any.
                dateRange.SetCameras(Store.Sums(new EventQuery(dateRange.From, dateRange.To, TimeWindow.Any)).Select(sum => sum.Camera));
            }
            catch (Exception ex) when (ex is SqliteException or IOException or InvalidOperationException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }

        /// <summary>Shows every field of the row in a message dialog.</summary>
        private void ShowDetail(DetectionRow row)
        {
            // Each part becomes one line and parts of length zero are dropped. The picture path is
            // listed only while the file exists, and the camera name is the dialog's title.
            string[] parts = [row.When, row.Camera, row.Channel, row.Subject, row.SubjectTip, row.Model, row.Detail, row.Entry.Text, row.Entry.RuleName, row.HasPicture ? row.Entry.Picture : StringTable.StringAt2()];
            MessageDialog.Show(Window.GetWindow(this), string.Join(Environment.NewLine, parts.Where(part => part.Length > 0)), row.Camera);
        }

        /// <summary>
        /// Deletes the selected rows that came from analysed recordings (the store removes only
        /// those), with their pictures when the second check box is ticked. A second click on the
        /// button stops it between rows.
        /// </summary>
        private async Task RunDeleteAsync(Window owner, Button button)
        {
            // Only rows with a positive Id that came from a recording qualify; if none do, no
            // dialog is shown.
            DetectionRow[] selected = grid.SelectedItems.OfType<DetectionRow>().Where(row => row.Id > 0 && row.Entry.FromRecording).ToArray();
            if (selected.Length == 0 || !MessageDialog.Confirm(owner, StringTable.StringAt953() + selected.Length.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider), StringTable.StringAt5545()))
            {
                return;
            }
            // The picture choice and the store are read once before the loop, so ticking the box
            // during a delete does not affect it.
            bool pictures = secondaryFilter.IsChecked == true;
            EventStore store = Store;
            int removed = 0;
            try
            {
                await ButtonCancel.RunAsync(button, StringTable.Fe(), async token =>
                {
                    foreach (DetectionRow row in selected)
                    {
                        // Cancellation is checked before each row, so a row whose removal has
                        // started is finished, picture included.
                        token.ThrowIfCancellationRequested();
                        // The window runs from the entry's timestamp to one tick later and the id
                        // range is the row's own Id, which narrows each call to that row. The
                        // returned counts add up in removed.
                        removed += await Task.Run(() => store.RemoveEvents(row.Entry.Camera, row.Entry.Channel, row.Entry.At, row.Entry.At.AddTicks(1), row.Id, row.Id), token);
                        if (pictures && row.HasPicture)
                        {
                            File.Delete(row.Entry.Picture);
                        }
                    }
                });
            }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
            // This runs after the loop ends or after an error caught above, so the grid and the
            // count show the rows removed up to then.
            Reset();
            StatusText.SetStatus(statusText, StringTable.StringAt956() + removed.ToString(StringTable.StringAt1063(), NumberFormatHolder.Provider) + StringTable.StringAt5546(), StatusTone.Success, true);
        }

        /// <summary>
        /// Returns a completed task when there is no application or its main window is not
        /// MainWindow; otherwise it returns that window's StartupAsync.
        /// </summary>
        private static Task RefreshMainWindowAsync()
        {
            if (Application.Current?.MainWindow is not MainWindow window)
            {
                return Task.CompletedTask;
            }
            return window.StartupAsync();
        }
    }
}
