/*
 * Shows a window that searches for cameras, lists them in a filterable grid with a check box per
 * row, and registers the ticked ones through the add callback with one PIN and a password per row.
 * A search sends partial lists through IProgress and then returns a final list. Populate merges
 * each list into rows, keyed by address. The searchScope field marks the operation that currently
 * owns the grid: starting a search or a registration replaces it, and reports from any older
 * operation are dropped by a reference comparison. The first search starts when the window loads,
 * and closing the window cancels whatever scope is current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using App.Charting;
using App.Licensing;
using CaltaRio.App;
using Localization;
using Playback;
using Device = D.SlotListItem;
using TokenMatcher = DeviceDiscovery.SearchText;

namespace Support;

public sealed class ImportDialog : Window
{
    /// <summary>
    /// Grid items. Rows added here get their property changes hooked through WatchRows, and the
    /// collection's default view carries the text filter.
    /// </summary>
    private readonly ObservableCollection<CameraRow> rows = [];
    private readonly Func<IProgress<IReadOnlyList<Device>>, CancellationToken,
        Task<IReadOnlyList<Device>>> search;
    private readonly Func<IReadOnlySet<string>> existing;
    private readonly Func<Device, string, string, CancellationToken,
        Task<string>>? add;
    /// <summary>
    /// Optional lookup of a known credential from a camera address and the trimmed PIN.
    /// DefaultCredential uses StringTable.StringAt2() when the lookup is absent or returns null.
    /// </summary>
    private readonly Func<string, string, string?>? knownPassword;
    private readonly Stopwatch clock = new();
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(12, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock progress = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };
    private readonly Button refresh = new() { Content = StringTable.aEV() };
    private readonly Button apply = new() { Content = StringTable.aEv(), MinWidth = 150 };
    private readonly TextBox pin = new() { Text = StringTable.rP(), MaxLength = 32 };
    private readonly PasswordBox password = new() { MaxLength = 64 };
    private readonly TextBox filter = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// True while the password box holds a value that WatchRows put there. Any change to the box
    /// clears it, and Password(row) reads it to choose between the box and the per-row lookup.
    /// </summary>
    private bool autoFilled;
    /// <summary>
    /// Source of the running search or registration. Callbacks compare it by reference to tell the
    /// current operation from one that has been replaced.
    /// </summary>
    private CancellationTokenSource? searchScope;
    /// <summary>
    /// Counts successful registrations across every ApplyAsync run. The cancel button turns a
    /// non-zero count into a true dialog result.
    /// </summary>
    public int AddedCount { get; private set; }
    private string DefaultCredential(CameraRow row)
        => knownPassword?.Invoke(row.Address, pin.Text.Trim()) ?? StringTable.StringAt2();

    /// <param name="recorderName">Имя регистратора для заголовка.</param>
    /// <param name="search">Поиск камер с промежуточными отчётами.</param>
    /// <param name="existing">Уже зарегистрированные на регистраторе адреса камер.</param>
    /// <param name="add">Регистрация PIN-кодом; возвращает итог для отчёта.</param>
    public ImportDialog(
        string recorderName,
        Func<IProgress<IReadOnlyList<Device>>, CancellationToken, Task<IReadOnlyList<Device>>> search,
        Func<IReadOnlySet<string>> existing,
        Func<Device, string, string, CancellationToken, Task<string>>? add,
        string? addUnavailable, Func<string, string, string?>? knownPassword = null)
    {
        this.search = search;
        this.existing = existing;
        this.add = add;
        this.knownPassword = knownPassword;
        // NewItems is null when the collection is reset, and WatchRows treats that as no new rows.
        rows.CollectionChanged += (_, e) => WatchRows(e.NewItems);
        password.PasswordChanged += (_, _) => autoFilled = false;
        Style = (Style)FindResource(typeof(Window));
        Title = StringTable.hR();
        // Leaves 40 units of the work area free. For example, a 1000-wide work area gives 960
        // instead of 1200.
        Width = Math.Min(1200, SystemParameters.WorkArea.Width - 40);
        Height = 640;
        MinWidth = 760;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StatusText.AttachTextBinding(status);
        StatusText.AttachTextBinding(progress);
        DockPanel.SetDock(refresh, Dock.Left);
        filter.SetResourceReference(FrameworkElement.WidthProperty, StringTable.StringAt228());
        AutomationProperties.SetName(filter, StringTable.Sd());
        StackPanel searchBar = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = StringTable.Sd(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                filter,
            },
        };
        DockPanel.SetDock(searchBar, Dock.Right);
        StackPanel top = new()
        {
            Children =
            {
                new TextBlock
                {
                    Text = StringTable.aEW() + recorderName,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Children =
                    {
                        refresh,
                        searchBar,
                        status,
                    },
                },
            },
        };
        DataGrid catalog = new()
        {
            ItemsSource = rows,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            IsReadOnly = false,
            SelectionMode = DataGridSelectionMode.Single,
        };
        DataGridHelper.ApplyDataGridStyles(catalog, null, true, true);
        FrameworkElementFactory editor = new(typeof(CheckBox));
        // The PropertyChanged trigger passes a tick to CameraRow.Ticked at once, which runs the
        // WatchRows handler that may fill the password box.
        editor.SetBinding(ToggleButton.IsCheckedProperty, new Binding(StringTable.StringAt211()) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        editor.SetBinding(UIElement.IsEnabledProperty, new Binding(StringTable.GG()));
        editor.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        editor.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        DataGridHelper.ResetFactoryLayout(editor);
        catalog.Columns.Add(new DataGridTemplateColumn
        {
            Header = StringTable.StringAt2(),
            CellTemplate = new DataTemplate { VisualTree = editor },
            Width = new DataGridLength(44),
        });
        Style cell = new(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
        cell.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        cell.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 2, 6, 2)));
        Column(catalog, StringTable.eq(), StringTable.StringAt224(), new DataGridLength(130), cell);
        Column(catalog, StringTable.eR(), StringTable.hV(), new DataGridLength(64), cell);
        Column(catalog, StringTable.hU(), StringTable.hu(), new DataGridLength(96), cell);
        Column(catalog, StringTable.StringAt258(), StringTable.StringAt274(), new DataGridLength(170), cell);
        Column(catalog, StringTable.aEw(), StringTable.aEX(), new DataGridLength(200), cell);
        Column(catalog, StringTable.StringAt289(), StringTable.StringAt289(), new DataGridLength(130), cell);
        Column(catalog, StringTable.StringAt280(), StringTable.StringAt281(), new(1, DataGridLengthUnitType.Star), cell);

        StackPanel entry = new() { Margin = new Thickness(0, 12, 0, 0) };
        FormRows.AddRow(entry, StringTable.FE(), pin, StringTable.el(), password);
        StackPanel bottom = new();
        bottom.Children.Add(entry);
        bottom.Children.Add(progress);
        DockPanel controls = new() { LastChildFill = false };
        Button cancel = new() { Content = StringTable.StringAt13(), IsCancel = true, MinWidth = 80 };
        apply.Style = (Style)FindResource(StringTable.et());
        DockPanel.SetDock(apply, Dock.Right);
        DockPanel.SetDock(cancel, Dock.Right);
        controls.Children.Add(apply);
        controls.Children.Add(cancel);
        bottom.Children.Add(controls);
        // Without an add callback the window only lists cameras: PIN, password and apply stay
        // disabled, and progress shows addUnavailable or StringTable.IV().
        if (add is null)
        {
            pin.IsEnabled = password.IsEnabled = apply.IsEnabled = false;
            StatusText.SetStatus(progress, addUnavailable ?? StringTable.IV(), null, true);
        }
        // The filter hides rows that don't match. ApplyAsync uses the same Matches test, so hidden
        // ticked rows are not registered.
        CollectionViewSource.GetDefaultView(rows).Filter = Matches;
        DataGridHelper.AttachSearchBox(filter, catalog, null);
        DockPanel scaffold = new() { Margin = Typography.DialogPadding };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        scaffold.Children.Add(top);
        scaffold.Children.Add(bottom);
        scaffold.Children.Add(catalog);
        Content = scaffold;
        refresh.Click += async (_, _) => await SearchAsync();
        apply.Click += async (_, _) => await ApplyAsync();
        // Returns true only when at least one camera was registered while this window was open.
        cancel.Click += (_, _) => DialogHost.CloseWithResult(this, AddedCount > 0);
        Loaded += async (_, _) =>
        {
            await SearchAsync();
        };
        // Cancelling here stops a running search, and it also stops the registration loop before
        // its next camera.
        Closed += (_, _) => searchScope?.Cancel();
    }

    private async Task SearchAsync()
    {
        // Cancels the previous operation before taking over. The new source cancels itself after
        // 45 seconds, and the local copy is what the callbacks compare against searchScope later.
        searchScope?.Cancel();
        CancellationTokenSource? cancellation = searchScope = new(TimeSpan.FromSeconds(45));
        using IDisposable show = ButtonActivity.Begin(refresh, true);
        try
        {
            StatusText.SetStatus(status, StringTable.StringAt2(), StatusTone.Neutral, true);
            clock.Restart();
            IReadOnlyList<Device> cameras = await search(
                new Progress<IReadOnlyList<Device>>(found =>
                {
                    // Progress<T> posts reports to the context it was created on, here the UI
                    // thread. A report from a search that has since been replaced is ignored.
                    if (ReferenceEquals(cancellation, searchScope))
                        Populate(found, refreshFilter: false);
                }),
                cancellation.Token);
            // Only the final list refreshes the filter; partial reports pass refreshFilter as
            // false.
            if (ReferenceEquals(cancellation, searchScope))
            {
                Populate(cameras, refreshFilter: true);
                if (rows.Count is 0)
                    StatusText.SetStatus(status, StringTable.awR(), StatusTone.Neutral, true);
            }
        }
        catch (OperationCanceledException) when (!ReferenceEquals(cancellation, searchScope))
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The catch above silently swallows cancellation of a search that has been replaced.
            // When the current search's own 45-second timeout fires, the search is still current,
            // so it lands here and is shown as a failure.
            if (ReferenceEquals(cancellation, searchScope))
            {
                StatusText.SetStatus(status, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }
    }

    private void Populate(IReadOnlyList<Device> cameras, bool refreshFilter)
    {
        // Reads the registered addresses on every report, so each merge marks rows against the
        // latest set.
        IReadOnlySet<string> added = existing();
        IReadOnlySet<string> marked = global::D.FoundDevices.ConflictingAddresses(cameras);
        // Merges into rows through SyncCollection, keyed by Address. The last argument is true for
        // partial reports and false for the final list.
        DataGridHelper.SyncCollection(rows, cameras.Select(c => new CameraRow(c, added.Contains(c.Address))), row => row.Address, !refreshFilter);
        foreach (CameraRow row in rows)
        {
            string outcome = row.Added ? StringTable.aEx() : StringTable.StringAt2();
            // Rows whose address is in marked show SQ, followed by the separator and the outcome
            // when the outcome is not empty. For example, a marked row that is already added gets
            // SQ + StringAt11 + aEx.
            string shown = marked.Contains(row.Address) ? StringTable.SQ() + (outcome.Length > 0 ? StringTable.StringAt11() + outcome : StringTable.StringAt2()) : outcome;
            // The Result setter always raises a notification, so comparing first avoids redundant
            // grid updates on every report.
            if (row.Result != shown) row.Result = shown;
        }
        // Reports the total row count and how many rows are not yet added. For example, 10 rows
        // with 3 added show 10 and 7.
        StatusText.SetStatus(status,
            $"{StringTable.aEY()}{rows.Count}{StringTable.LJ()}{rows.Count(c => !c.Added)}{StringTable.aEy()}",
            StatusTone.Neutral, true);
    }

    private async Task ApplyAsync()
    {
        if (add is null) return;
        // Ticked(row) needs both the check box and a filter match.
        CameraRow[] chosen = [.. rows.Where(Ticked)];
        if (chosen.Length is 0)
        {
            StatusText.SetStatus(progress, StringTable.awp(), StatusTone.Neutral, true);
            return;
        }
        // Checks inputs before anything starts. The PIN must be non-blank after trimming, and
        // every chosen row must resolve to a non-empty password through Password(row). A row with
        // a known credential therefore passes even when the box is empty.
        if (pin.Text.Trim().Length is 0 || chosen.Any(EmptyPassword))
        {
            StatusText.SetStatus(progress, StringTable.awQ(), StatusTone.Failure, true);
            return;
        }
        searchScope?.Cancel(); // идущий поиск иначе резал бы список, пока камеры по очереди ещё уходят на приём
        // Taking over searchScope makes any late reports from the cancelled search fail their
        // reference check. The 5-minute timeout and closing the window both stop the loop through
        // this source.
        CancellationTokenSource pushing = searchScope = new(TimeSpan.FromMinutes(5));
        using IDisposable show = ButtonActivity.Begin(apply, true);
        // Refresh stays disabled so that no new search can replace searchScope during the loop.
        // The finally block turns it back on whatever happens.
        refresh.IsEnabled = false;
        int accepted = 0, refused = 0;
        try
        {
            foreach (CameraRow row in chosen)
            {
                // Cancellation is checked only between cameras. Any exception from add,
                // cancellation included, is recorded on that row and counted as refused.
                if (pushing.IsCancellationRequested) break;
                row.Result = StringTable.StringAt2();
                try
                {
                    string note = await add(row.Camera, pin.Text.Trim(), Password(row), pushing.Token);
                    // Marks the row as added, clears its tick and stores the prefixed note.
                    row.CopyFrom(StringTable.ig() + note);
                    accepted++;
                    AddedCount++;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    row.Result = StringTable.StringAt285() + Explain(ex);
                    refused++;
                }
            }
        }
        finally
        {
            refresh.IsEnabled = true;
        }
        // The total is chosen.Length even when the loop stopped early. Tone: no refusals gives Ok,
        // a mix gives Neutral, and all refused gives Failure. For example, 2 accepted and 1
        // refused out of 3 gives Neutral.
        StatusText.SetStatus(progress,
            $"{StringTable.KN()}{accepted}{StringTable.StringAt283()}{chosen.Length}{StringTable.aNF()}"
            + (refused <= 0 ? StringTable.StringAt2() : $"{StringTable.StringAt132()}{refused}{StringTable.awq()}"),
            refused is 0 ? StatusTone.Ok : accepted > 0 ? StatusTone.Neutral : StatusTone.Failure, true);
    }

    private string Password(CameraRow row)
    {
        // A typed, non-empty password is used for every row. Otherwise each row uses its own known
        // credential and falls back to the box only when that is empty. For example, if the box
        // was auto-filled from camera A and camera B has its own credential, B gets its own, not
        // A's.
        if (!autoFilled && password.Password.Length != 0)
            return password.Password;
        string known = DefaultCredential(row);
        return known is { Length: > 0 } ? known : password.Password;
    }

    private void WatchRows(IList? items)
    {
        // Attaches one handler per new row, and each handler captures its row.
        foreach (CameraRow row in items?.OfType<CameraRow>() ?? [])
        {
            row.PropertyChanged += (_, e) =>
            {
                // Acts only when a row becomes ticked and the box is empty or holds an auto-filled
                // value, so a typed password is never overwritten.
                if (e.PropertyName != StringTable.StringAt211() || !row.Ticked
                    || password.Password.Length > 0 && !autoFilled)
                    return;
                string known = DefaultCredential(row);
                if (known is { Length: > 0 })
                {
                    // Setting Password raises PasswordChanged, whose handler clears autoFilled.
                    // The flag must be set after this line, or the handler would undo it.
                    password.Password = known;
                    autoFilled = true;
                }
            };
        }
    }

    /// <summary>
    /// Four specific ArgumentException messages are replaced with other texts. Any other
    /// ArgumentException message is shown as it is, and other exceptions go through
    /// MainWindow.DescribeException.
    /// </summary>
    private static string Explain(Exception ex) => ex is ArgumentException bad ? bad.Message switch
    {
        var m when m == StringTable.aEZ() => StringTable.aeB(),
        var m when m == StringTable.aEz() => StringTable.aeb(),
        var m when m == StringTable.aeA() => StringTable.aeC(),
        var m when m == StringTable.aea() => StringTable.aec(),
        _ => bad.Message,
    } : MainWindow.DescribeException(ex);

    /// <summary>
    /// Adds a read-only, one-way text column bound to a CameraRow property path. A column updates
    /// only if CopyFrom(Device) raises a notification with the same path name.
    /// </summary>
    private void Column(DataGrid grid, string title, string path, DataGridLength width, Style style)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = title,
            Binding = new Binding(path) { Mode = BindingMode.OneWay },
            IsReadOnly = true,
            Width = width,
            ElementStyle = style,
        });
    }

    private bool Matches(object item) => item is CameraRow row && Matches(row);
    /// <summary>
    /// Matches the filter text against the row's display fields and several raw camera fields,
    /// including the Result text.
    /// </summary>
    private bool Matches(CameraRow row) => TokenMatcher.Matches(filter.Text, [
        row.Address, row.Port, row.Protocol, row.Device, row.Camera.Name,
        row.Camera.Serial, row.Camera.Mac, row.Firmware, row.Result,
    ]);

    private bool Ticked(CameraRow row) => row.Ticked && Matches(row);

    private bool EmptyPassword(CameraRow row) => Password(row).Length is 0;

    /// <summary>
    /// A grid row that wraps one Device. Added and the tick depend on each other: a row that is
    /// already added cannot be ticked.
    /// </summary>
    internal sealed class CameraRow(Device camera, bool alreadyOnRecorder)
        : INotifyPropertyChanged, IHandler<CameraRow>
    {
        private bool allowed;
        /// <summary>
        /// Rows already on the recorder start out added, with aEx as their result.
        /// </summary>
        private string result = alreadyOnRecorder ? StringTable.aEx() : StringTable.StringAt2();
        private Device source = camera;
        private bool added = alreadyOnRecorder;
        private PropertyChangedEventHandler? changed;

        public Device Camera
        {
            get => source;
            private set => source = value;
        }

        public void CopyFrom(CameraRow incoming) => CopyFrom(incoming.Camera);

        internal void CopyFrom(Device camera)
        {
            // An equal device changes nothing. Otherwise the device is replaced and notifications
            // go out for FO and each column path, so bound cells read the new values.
            if (Camera.Equals(camera)) return;
            Camera = camera;
            foreach (string column in (string[])[
                StringTable.FO(), StringTable.StringAt224(), StringTable.hV(), StringTable.hu(),
                StringTable.StringAt274(), StringTable.aEX(), StringTable.StringAt289(),
            ])
            {
                Notify(column);
            }
        }

        public bool Added
        {
            get => added;
            private set => added = value;
        }

        /// <summary>Камера уже на регистраторе — помечать повторно некуда.</summary>
        public bool CanTick => !Added;

        public string Address => Camera.Address;
        /// <summary>
        /// Ports of zero or less show StringAt2 instead of a number.
        /// </summary>
        public string Port => Camera.Port <= 0 ? StringTable.StringAt2() : Camera.Port.ToString();
        public string Protocol => Camera.Protocol;
        /// <summary>
        /// Joins manufacturer and model, skipping empty parts. For example, an empty manufacturer
        /// and model X gives X; when both are empty, Name is used.
        /// </summary>
        public string Device => string.Join(
            StringTable.StringAt132(), new[] { Camera.Manufacturer, Camera.Model }.Where(s => s.Length > 0))
            is var joined && joined.Length > 0 ? joined : Camera.Name;
        /// <summary>
        /// Joins serial and MAC, skipping any that are empty.
        /// </summary>
        public string Identity => string.Join(
            StringTable.StringAt198(), new[] { Camera.Serial, Camera.Mac }.Where(s => s.Length > 0));
        public string Firmware => Camera.Firmware;

        public bool Ticked
        {
            get => allowed;
            set
            {
                if (allowed == value || Added) return; // добавленную заново не метят
                allowed = value;
                // Raises the path that the check box column binds to, which is also the name the
                // WatchRows handler listens for.
                Notify(StringTable.StringAt211());
            }
        }

        public string Result
        {
            get => result;
            set
            {
                result = value;
                Notify(StringTable.StringAt281());
            }
        }

        internal void CopyFrom(string outcome)
        {
            Added = true; // помечена — повторно метить нечего
            // Writes the field directly because the Ticked setter refuses changes once Added is
            // true.
            allowed = false;
            Result = outcome;
            Notify(StringTable.StringAt211());
            // GG is the path the check box's IsEnabled is bound to, so this notification disables
            // the cell.
            Notify(StringTable.GG());
        }

        /// <summary>
        /// Each accessor reads the field, builds the combined or reduced delegate, and retries
        /// CompareExchange until no other thread changed the field in between.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                var handlers = changed; PropertyChangedEventHandler? next;
                do { next = handlers; handlers = Interlocked.CompareExchange(ref changed, (PropertyChangedEventHandler?)Delegate.Combine(next, value), next); }
                while (!ReferenceEquals(handlers, next));
            }
            remove
            {
                var handlers = changed; PropertyChangedEventHandler? next;
                do { next = handlers; handlers = Interlocked.CompareExchange(ref changed, (PropertyChangedEventHandler?)Delegate.Remove(next, value), next); }
                while (!ReferenceEquals(handlers, next));
            }
        }

        /// <summary>
        /// The field is read once, so a handler removed at the same moment on another thread cannot
        /// leave a null to call.
        /// </summary>
        private void Notify(string name) => changed?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
