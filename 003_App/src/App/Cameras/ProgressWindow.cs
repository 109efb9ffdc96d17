/*
 * Shows a progress window with one grid row per device and a header that counts finished devices
 * against the total. The caller constructs it with device ids, names and a stop callback. It then
 * pushes per-device status through UpdateProgress and final outcomes through ReportResult, both
 * keyed by the same ids. Each row raises change notifications, so the read-only grid refreshes its
 * cells as those calls arrive. DisableStop lets the caller grey out the Stop button once work no
 * longer needs stopping.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
namespace App.Cameras;
internal sealed class ProgressWindow : Window
{
    /// <summary>
    /// Maps each device id to its grid row. A duplicate id overwrites the earlier entry, which
    /// leaves that earlier row in the grid but out of reach of later updates.
    /// </summary>
    private readonly Dictionary<Guid, DeviceRow> rowsById;
    private readonly TextBlock header;
    private readonly int total;
    /// <summary>
    /// Incremented once per ReportResult call for a known id, so reporting the same id twice counts
    /// it twice in the header.
    /// </summary>
    private int completed;
    private readonly string work;
    private readonly Button stopButton;

    public ProgressWindow(string work, IReadOnlyList<(Guid Id, string Name)> devices, Action stop)
    {
        rowsById = new Dictionary<Guid, DeviceRow>();
        header = new TextBlock(){FontSize = 20,FontWeight = FontWeights.SemiBold,Margin = new Thickness(0, 0, 0, 8)};
        stopButton = new Button(){Content = Localization.StringTable.StringAt210(),MinWidth = 90,Margin = new Thickness(0, 12, 8, 0)};
        // FindResource throws if no implicit Window style is defined, unlike the TryFindResource
        // lookup used for the TextBlock base style below.
        Style = (Style)FindResource(typeof(Window));
        Title = Localization.StringTable.StringAt273();
        Width = 820;
        // Height follows the content up to MaxHeight. The grid's own MaxHeight of 460 makes it
        // scroll rather than push the buttons out of view.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        ResizeMode = ResizeMode.CanResize;
        this.work = work;
        // The raw count of the list, duplicate ids included.
        total = devices.Count;
        var rows = new ObservableCollection<DeviceRow>();
        foreach ((Guid id, string name) in devices)
        {
            var row = new DeviceRow(name);
            rowsById[id] = row;
            rows.Add(row);
        }
        DataGrid grid = new DataGrid(){AutoGenerateColumns = false,IsReadOnly = true,HeadersVisibility = DataGridHeadersVisibility.Column,CanUserAddRows = false,ItemsSource = rows,MaxHeight = 460};
        global::Support.DataGridHelper.ApplyDataGridStyles(grid, null, false, false);
        grid.Columns.Add(new DataGridTextColumn(){Header = Localization.StringTable.StringAt257(),Binding = new Binding(Localization.StringTable.StringAt274()),Width = 180});
        grid.Columns.Add(new DataGridTextColumn(){Header = Localization.StringTable.StringAt275(),Binding = new Binding(Localization.StringTable.StringAt276()),Width = 220});
        // Built on the inherited TextBlock style, so result text keeps the theme look while the
        // triggers only add a foreground color.
        Style resultStyle = new Style(typeof(TextBlock), (Style)TryFindResource(typeof(TextBlock)));
        // When the bound property is true, the first color resource applies; when it is false, the
        // second one does. Any other value, such as null, matches neither trigger and keeps the
        // base foreground.
        foreach ((bool errored, string color) in new[]{(true, Localization.StringTable.StringAt277()), (false, Localization.StringTable.StringAt278())})
        {
            resultStyle.Triggers.Add(new DataTrigger(){Binding = new Binding(Localization.StringTable.StringAt279()), Value = errored, Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(color)) }});
        }
        grid.Columns.Add(new DataGridTextColumn(){Header = Localization.StringTable.StringAt280(),Binding = new Binding(Localization.StringTable.StringAt281()),Width = new DataGridLength(1, DataGridLengthUnitType.Star),ElementStyle = resultStyle});
        // IsCancel lets the Escape key close the window too.
        var closeButton = new Button(){Content = Localization.StringTable.StringAt13(),MinWidth = 90,Margin = new Thickness(0, 12, 0, 0),IsCancel = true};
        // Disabling the button first keeps a second click from invoking stop again while the
        // caller winds down.
        stopButton.Click += (sender, e) =>
        {
            stopButton.IsEnabled = false;
            stop();
        };
        Content = new StackPanel(){Margin = new Thickness(14),Children = { header, grid, new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { stopButton, closeButton } } }};
        // Shows the initial header with zero completed before any result arrives.
        UpdateHeader();
    }

    public void DisableStop()
    {
        stopButton.IsEnabled = false;
    }

    private void UpdateHeader()
    {
        header.Text = $"{work}{Localization.StringTable.StringAt282()}{completed}{Localization.StringTable.StringAt283()}{total}{Localization.StringTable.StringAt284()}";
    }

    public void UpdateProgress(Guid id, string progress)
    {
        // Ids not passed to the constructor are ignored without error.
        if (rowsById.TryGetValue(id, out DeviceRow? row))
        {
            row.Progress = progress;
        }
    }

    public void ReportResult(Guid id, string error)
    {
        if (!rowsById.TryGetValue(id, out DeviceRow? row))
        {
            return;
        }
        // Counts the device first, then resets its progress column and writes the result text. The
        // header is refreshed last, so it includes this device.
        completed++;
        row.Progress = Localization.StringTable.StringAt2();
        // A null error yields the success text; otherwise the failure prefix is joined with the
        // message.
        row.Result = error == null ? Localization.StringTable.StringAt286() : Localization.StringTable.StringAt285() + error;
        UpdateHeader();
    }

    internal sealed class DeviceRow : INotifyPropertyChanged
    {
        private readonly string device;
        private string progress;
        private string result;

        public string Device
        {
            get
            {
                return device;
            }
        }

        public string Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Localization.StringTable.StringAt276()));
            }
        }

        public string Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
                // A second notification under another property name, because the value that drives
                // the result color is derived from this field.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Localization.StringTable.StringAt281()));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Localization.StringTable.StringAt279()));
            }
        }

        /// <summary>
        /// Derived from the first character of Result: a check mark gives true, a cross gives
        /// false, and anything else, including the initial text, gives null.
        /// </summary>
        public bool? IsSuccess
        {
            get
            {
                if (!result.StartsWith('✓'))
                {
                    if (!result.StartsWith('✕'))
                    {
                        return null;
                    }
                    return false;
                }
                return true;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public DeviceRow(string device)
        {
            this.device = device;
            progress = Localization.StringTable.StringAt3852();
            result = Localization.StringTable.StringAt2();
        }
    }
}
