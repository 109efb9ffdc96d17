/*
 * Holds the row models, value converter and small handler classes that the camera page binds to
 * and calls. ChannelStatusConverter turns a ChannelInfo into a display label. TickableItem and
 * CameraRow2 are grid rows that can be ticked and raise PropertyChanged, and CameraRow2.CopyFrom
 * refreshes an existing row in place from a newly built one so that only changed properties
 * notify. CameraActions forwards the page's buttons to the owning window's async operations.
 * BatchCheckHandlers writes the editors' documents to each ticked channel, keeping those editors
 * in reading state until the run ends. DelegateCache supplies instance methods used as selectors
 * and predicates over rows, devices and editors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Channels;
using LibVLCSharp.Shared;
using VideoView = LibVLCSharp.WPF.VideoView;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataGrid = System.Windows.Controls.DataGrid;
using Timer = System.Threading.Timer;
using App.Charting;
using D;
using Localization;
using Support;
using StatusTone = CaltaRio.App.StatusTone;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    private sealed partial record EmptyRecord : ColumnSpec;

    /// <summary>
    /// Concrete ColumnSpec with no members of its own.
    /// </summary>
    private sealed record TypedEmptyRecord : ColumnSpec;

    /// <summary>
    /// One-way converter from a ChannelInfo to the text shown for a channel; it only formats and
    /// keeps no state.
    /// </summary>
    private sealed class ChannelStatusConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance so bindings can use the converter without creating one each time.
        /// </summary>
        public static readonly ChannelStatusConverter Instance = new ChannelStatusConverter();

        /// <summary>
        /// Builds one of two label shapes from Number, Name, Online, StateKnown and Configured, all
        /// read straight from the ChannelInfo.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ChannelInfo? channel = value as ChannelInfo;

            // Any value that is not a ChannelInfo, null included, gives the same StringAt2 text
            // instead of throwing.
            if (channel == null)
            {
                return StringTable.StringAt2();
            }

            // A channel gets the name-bearing label when its state is unknown, it is configured,
            // or it is online. Only a channel whose state is known, and which is neither
            // configured nor online, falls through to the unconfigured label.
            if (!channel.StateKnown || channel.Configured || channel.Online)
            {
                // A name that is null, empty or whitespace is replaced by BlankChannelName. For
                // example, Number 3 with Name "  ", StateKnown true, Configured true and Online
                // false gives StringAt58, 3, StringAt11, BlankChannelName and OfflineSuffix.
                string name = string.IsNullOrWhiteSpace(channel.Name) ? StringTable.BlankChannelName() : channel.Name;
                // OfflineSuffix is used only when the state is known and the channel is not
                // online; an unknown state is not labelled offline.
                string suffix = channel.Online || !channel.StateKnown ? StringTable.StringAt2() : StringTable.OfflineSuffix();

                return $"{StringTable.StringAt58()}{channel.Number}{StringTable.StringAt11()}{name}{suffix}";
            }

            return $"{StringTable.StringAt58()}{channel.Number}{StringTable.UnconfiguredSuffix()}";
        }

        /// <summary>
        /// The binding is one-way, so returning Binding.DoNothing leaves the source unchanged.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Ends the reading state on a list of editors, so a using block or finally can undo
    /// BeginReading. Each Dispose call runs EndReading once per editor.
    /// </summary>
    private sealed class EditorDisposer : IDisposable
    {
        private IReadOnlyList<SettingsPanel> editors;

        public EditorDisposer(IReadOnlyList<SettingsPanel> editors)
        {
            this.editors = editors;
        }

        public void Dispose()
        {
            foreach (SettingsPanel editor in editors)
            {
                editor.EndReading();
            }
        }
    }

    /// <summary>
    /// A channel offered for ticking; a non-null Reason marks it unavailable and is shown as its
    /// result.
    /// </summary>
    internal sealed record CameraRow(int Channel, string Label, string? Reason, string Name = "", string Kind = "");

    /// <summary>
    /// Row of the batch copy list: CameraRow data plus a tick and a result/tone pair that the copy
    /// run fills in.
    /// </summary>
    internal sealed class TickableItem : INotifyPropertyChanged
    {
        private CameraRow source;
        private bool isTicked;
        private string resultText;
        private string toneText;
        private PropertyChangedEventHandler? propertyChangedHandler;

        public TickableItem(CameraRow target)
        {
            source = target;
            // An unavailable row shows its Reason as the result from the start and gets
            // UnavailableTone; an available row starts with StringAt2 for both.
            resultText = source.Reason ?? StringTable.StringAt2();
            toneText = source.Reason == null ? StringTable.StringAt2() : StringTable.UnavailableTone();
        }

        public int Number
        {
            get { return source.Channel; }
        }

        public string Channel
        {
            get { return $"{StringTable.StringAt58()}{source.Channel}"; }
        }

        public string Name
        {
            get { return source.Name; }
        }

        public string Kind
        {
            get { return source.Kind; }
        }

        /// <summary>
        /// Rows created with a Reason can never be ticked, because the Ticked setter checks this.
        /// </summary>
        public bool CanTick
        {
            get { return source.Reason == null; }
        }

        public bool Ticked
        {
            get { return isTicked; }
            set
            {
                // Setting the current value again does nothing and raises no event. Any set on a
                // row that cannot be ticked is ignored, so select-all leaves unavailable channels
                // unticked.
                if (isTicked == value || !CanTick)
                {
                    return;
                }

                isTicked = value;
                RaisePropertyChanged(StringTable.StringAt211());
            }
        }

        public string Result
        {
            get { return resultText; }
        }

        public string Tone
        {
            get { return toneText; }
        }

        /// <summary>
        /// Tone is stored before the result, and both notifications are raised after both fields
        /// are set, so a handler never sees a half-updated pair.
        /// </summary>
        internal void SetResultAndTone(string tone, string detail)
        {
            toneText = tone;
            resultText = detail;
            RaisePropertyChanged(StringTable.ChangedPropertyName());
            RaisePropertyChanged(StringTable.StringAt281());
        }

        /// <summary>
        /// Lock-free add and remove: each pass reads the handler, builds the combined delegate and
        /// swaps it in only if the field still holds the value read. If another thread changed it
        /// first, the loop retries with the new value, so concurrent subscribes are not lost.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = propertyChangedHandler;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref propertyChangedHandler, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                PropertyChangedEventHandler handler = propertyChangedHandler;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref propertyChangedHandler, combined, comparand);
                }
                while (handler != comparand);
            }
        }

        /// <summary>
        /// The ?. reads the field once, so an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        private void RaisePropertyChanged(string name)
        {
            propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private sealed record ChannelRecord(int Number, string Name, string Type, object Account, bool CanDelete);

    /// <summary>
    /// Row of the camera grid. Its values are fixed at construction and change later only through
    /// CopyFrom, which raises a notification for each changed value.
    /// </summary>
    private sealed class CameraRow2 : INotifyPropertyChanged, IHandler<CameraRow2>
    {
        private bool isTicked;
        private int slotValue;
        private string channelValue;
        private string nameValue;
        private string addressValue;
        private string protocolValue;
        private string portValue;
        private string remoteValue;
        private string stateValue;
        private bool isOnline;
        private string modelValue;
        /// <summary>
        /// Null when the slot holds no device; CanTick and the tick state follow it.
        /// </summary>
        private CameraDevice? cameraValue;
        private PropertyChangedEventHandler? propertyChangedHandler;

        public CameraRow2(int slot, string channel, string name, string address, string protocol, string port, string remote, string state, bool online, string model, CameraDevice? camera)
        {
            slotValue = slot;
            channelValue = channel;
            nameValue = name;
            addressValue = address;
            protocolValue = protocol;
            portValue = port;
            remoteValue = remote;
            stateValue = state;
            isOnline = online;
            modelValue = model;
            cameraValue = camera;
        }

        /// <summary>
        /// Setters are private, so code outside the row cannot change values without the
        /// notifications CopyFrom raises.
        /// </summary>
        public int Slot
        {
            get { return slotValue; }
            private set { slotValue = value; }
        }

        public string Channel
        {
            get { return channelValue; }
            private set { channelValue = value; }
        }

        public string Name
        {
            get { return nameValue; }
            private set { nameValue = value; }
        }

        public string Address
        {
            get { return addressValue; }
            private set { addressValue = value; }
        }

        public string Protocol
        {
            get { return protocolValue; }
            private set { protocolValue = value; }
        }

        public string Port
        {
            get { return portValue; }
            private set { portValue = value; }
        }

        public string Remote
        {
            get { return remoteValue; }
            private set { remoteValue = value; }
        }

        public string State
        {
            get { return stateValue; }
            private set { stateValue = value; }
        }

        public bool Online
        {
            get { return isOnline; }
            private set { isOnline = value; }
        }

        public string Model
        {
            get { return modelValue; }
            private set { modelValue = value; }
        }

        public CameraDevice? Camera
        {
            get { return cameraValue; }
            private set { cameraValue = value; }
        }

        /// <summary>
        /// Only rows with a device can be ticked.
        /// </summary>
        public bool CanTick
        {
            get { return Camera != null; }
        }

        public bool Ticked
        {
            get { return isTicked; }
            set
            {
                // Same rule as TickableItem: repeated values and rows without a device are
                // ignored.
                if (isTicked == value || !CanTick)
                {
                    return;
                }

                isTicked = value;
                RaisePropertyChanged(StringTable.StringAt211());
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = propertyChangedHandler;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref propertyChangedHandler, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                PropertyChangedEventHandler handler = propertyChangedHandler;
                PropertyChangedEventHandler comparand;

                do
                {
                    comparand = handler;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref propertyChangedHandler, combined, comparand);
                }
                while (handler != comparand);
            }
        }

        private void RaisePropertyChanged(string name)
        {
            propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Copies each value from a newly built row. A notification is raised per changed value
        /// only, so if only State differs, just the State notification fires and the grid redraws
        /// that cell alone.
        /// </summary>
        public void CopyFrom(CameraRow2 target)
        {
            SetIfChanged(Slot, target.Slot, value =>
            {
                Slot = value;
            }, StringTable.SlotPropertyName());
            SetIfChanged(Channel, target.Channel, value =>
            {
                Channel = value;
            }, StringTable.StringAt20());
            SetIfChanged(Name, target.Name, value =>
            {
                Name = value;
            }, StringTable.StringAt213());
            SetIfChanged(Address, target.Address, value =>
            {
                Address = value;
            }, StringTable.StringAt224());
            SetIfChanged(Protocol, target.Protocol, value =>
            {
                Protocol = value;
            }, StringTable.ProtocolPropertyName());
            SetIfChanged(Port, target.Port, value =>
            {
                Port = value;
            }, StringTable.PortPropertyName());
            SetIfChanged(Remote, target.Remote, value =>
            {
                Remote = value;
            }, StringTable.RemotePropertyName());
            SetIfChanged(State, target.State, value =>
            {
                State = value;
            }, StringTable.StringAt222());
            SetIfChanged(Online, target.Online, value =>
            {
                Online = value;
            }, StringTable.OnlinePropertyName());
            SetIfChanged(Model, target.Model, value =>
            {
                Model = value;
            }, StringTable.StringAt227());

            // The static Equals treats two nulls as equal and otherwise uses the device's own
            // Equals, so a device that compares equal counts as unchanged.
            if (!Equals(Camera, target.Camera))
            {
                // CanTick is read before Camera is replaced, so a change in whether the row can be
                // ticked can be detected and announced.
                bool oldTick = CanTick;

                Camera = target.Camera;
                RaisePropertyChanged(StringTable.CameraPropertyName());

                if (oldTick != CanTick)
                {
                    RaisePropertyChanged(StringTable.CanTickPropertyName());
                }

                // When the device goes away the tick is cleared through the field. The Ticked
                // setter would ignore the change because CanTick is already false, which would
                // leave a ticked row with no device.
                if (!CanTick && isTicked)
                {
                    isTicked = false;
                    RaisePropertyChanged(StringTable.StringAt211());
                }
            }
        }

        /// <summary>
        /// Compares with the default comparer for T (ordinal value equality for strings, value
        /// equality for int and bool). Only a difference calls store and raises the event; for
        /// example, Port "80" against "80" does nothing.
        /// </summary>
        private void SetIfChanged<T>(T current, T target, Action<T> store, string property)
        {
            if (EqualityComparer<T>.Default.Equals(current, target))
            {
                return;
            }

            store(target);
            RaisePropertyChanged(property);
        }
    }

    private sealed partial record LogEntry(string Time, string Kind, string User, string Detail);

    /// <summary>
    /// Common base of the empty column records above.
    /// </summary>
    private abstract record ColumnSpec;

    /// <summary>A numbered button of a choice.</summary>
    private sealed record PortItem(int Index, string Label);

    /// <summary>The slots a check found holding the expected device (Confirmed), those of them online (Connected), and why the check itself failed.</summary>
    private sealed record CheckResult(IReadOnlyList<int> Confirmed, IReadOnlyList<int> Connected, Exception? Failure, bool All);

    /// <summary>An editor page: its panel and the editors on it.</summary>
    private sealed record CameraTab(System.Windows.Controls.StackPanel Panel, IReadOnlyList<SettingsPanel> Editors);

    /// <summary>What the page learned of the device's access last time, kept per camera.</summary>
    private static class DeviceAuth
    {
        /// <summary>
        /// Two flags kept for a camera.
        /// </summary>
        internal sealed record CameraProfile(bool Lineup, bool Accounts);
    }

    /// <summary>The state of a restart run over the ticked devices.</summary>
    private struct DeviceRunState
    {
        /// <summary>
        /// Owner is the window being worked on, Devices the devices in the run, and Outcome stays
        /// null until a result is set.
        /// </summary>
        public MainWindow2 Owner;
        public CameraDevice[] Devices;
        public (bool, string)? Outcome;
    }

    /// <summary>
    /// Predicate object for editors: it holds the resource name and compares each editor's Resource
    /// to it with ordinal string equality.
    /// </summary>
    private sealed class ResourceFilter
    {
        public string ResourceName;

        internal bool MatchesResource(SettingsPanel editor) => editor.Resource == ResourceName;
    }

    /// <summary>A tab panel whose tabs share the width of their group.</summary>
    private sealed class EvenTabPanel : System.Windows.Controls.Primitives.TabPanel
    {
        /// <summary>
        /// Attached string property with a default of null, read through GetGroup; elements that
        /// never had it set return null.
        /// </summary>
        public static readonly DependencyProperty GroupProperty = DependencyProperty.RegisterAttached("Group", typeof(string), typeof(EvenTabPanel), new PropertyMetadata(null));

        /// <summary>
        /// Writes the Group attached property on any UIElement.
        /// </summary>
        public static void SetGroup(UIElement element, string group) => element.SetValue(GroupProperty, group);

        /// <summary>
        /// The cast allows null, since the property's default is null.
        /// </summary>
        public static string GetGroup(UIElement element) => (string)element.GetValue(GroupProperty);
    }

    /// <summary>The handlers of the camera list page.</summary>
    private sealed class CameraActions
    {
        /// <summary>
        /// The window whose grid, fields and operations these handlers use; it must be set before
        /// any handler runs.
        /// </summary>
        public MainWindow2 Owner;

        /// <summary>
        /// Element style given to text columns added without a style of their own.
        /// </summary>
        public Style CellStyle;

        /// <summary>
        /// Adds a read-only text column whose binding is one-way, so grid edits never write back to
        /// the row. A null style falls back to CellStyle.
        /// </summary>
        internal void AddTextColumn(string header, string path, System.Windows.Controls.DataGridLength width, Style? style)
        {
            Owner.channelGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { Mode = BindingMode.OneWay },
                IsReadOnly = true,
                Width = width,
                ElementStyle = style ?? CellStyle
            });
        }

        /// <summary>Puts a camera on a free slot of the recorder.</summary>
        internal async void OnConnectClick(object sender, RoutedEventArgs e) => await Owner.TestCameraAsync(null);

        /// <summary>Searches the recorder's network and puts the devices chosen on free slots.</summary>
        internal async void OnDisconnectClick(object sender, RoutedEventArgs e)
        {
            // Each run gets its own connector and an empty slot set, so slots linked in an earlier
            // run are not checked again.
            CameraConnector connector = new() { Owner = Owner, ConnectedSlots = new HashSet<int>() };
            Support.ImportDialog dialog = new(Owner.camera.Name, connector.FetchCamerasAsync, Owner.GetRegisteredAddresses, connector.ConnectAsync, null, connector.ResolveAddress)
            {
                Owner = Owner.DialogOwner
            };
            await DialogHost.ShowOwnedDialogAsync(dialog, Owner.DialogOwner);
            // A rescan runs only when the dialog reports at least one device added.
            if (dialog.AddedCount > 0) await Owner.ScanDevicesAsync();
            // Nothing was linked in this run, so there is nothing to check.
            if (connector.ConnectedSlots.Count == 0) return;
            // The slots linked in this run must hold the device at the address they were given.
            Dictionary<int, string> linked = connector.ConnectedSlots.ToDictionary(slot => slot, slot => Owner.indexLabels[slot]);
            // Each linked slot gets a matcher built from its label in indexLabels, and only those
            // slots are passed to the check.
            CheckResult result = await Owner.ValidateAsync(linked.ToDictionary(pair => pair.Key, pair => (Func<CameraDevice, bool>)new AddressValueFilter { Pair = pair }.MatchesAddressValue), linked.Keys.ToArray());
            // Every linked slot the check did not confirm is logged once. For example, if slots 4
            // and 5 were linked and only 4 is confirmed, a line is logged for slot 5.
            foreach (int slot in linked.Keys.Where(new ConfirmedIndexFilter { Confirmation = result }.IsNotConfirmed))
                Owner.AppendLog(false, $"{linked[slot]}{StringTable.aOb()}{slot}{StringTable.aOC()}");
        }

        /// <summary>Restarts the ticked devices.</summary>
        internal async void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            await Owner.RestartSelectedAsync();
        }

        /// <summary>Logs in to the device again and reads it.</summary>
        internal async void OnReconnectClick(object sender, RoutedEventArgs e)
        {
            // The connect runs with Force set and a 60-second limit; the device is read again only
            // when the guarded run reports true.
            if (await Owner.RunGuardedAsync(StringTable.hr(), new ConnectContext { Window = Owner, Force = true }.RunAsync, TimeSpan.FromSeconds(60)))
                await Owner.InitializeAsync2();
        }

        /// <summary>Imports cameras from a spreadsheet or a recorder's export.</summary>
        internal async void OnTestClick(object sender, RoutedEventArgs e) => await Owner.ImportCamerasAsync();

        /// <summary>Reads the device and its slots again.</summary>
        internal async void OnStartClick(object sender, RoutedEventArgs e)
        {
            // A fresh cancellation is set up before the panel is cleared and the read starts, so
            // an earlier Stop does not cancel this run at once.
            Owner.ResetCancellation();
            Owner.extraPanel.Children.Clear();
            await Owner.ApplyChangesAsync2();
        }

        /// <summary>Stops what runs on the page.</summary>
        internal void OnStopClick(object sender, RoutedEventArgs e) => Owner.cancellation.Cancel();

        /// <summary>Exports the recorder's cameras to a spreadsheet, or to a password-protected file.</summary>
        internal async void OnSaveClick(object sender, RoutedEventArgs e) => await Owner.ExportCamerasAsync();

        /// <summary>Gives the recorder's devices new addresses.</summary>
        internal async void OnAddressClick(object sender, RoutedEventArgs e) => await Owner.ReaddressDevicesAsync();

        /// <summary>
        /// The row is not used; this opens the same flow as the connect button.
        /// </summary>
        internal Task ConnectCamera(CameraRow2 row) => Owner.TestCameraAsync(null);

        /// <summary>
        /// Passes the row's device, which is null for an empty slot.
        /// </summary>
        internal Task DisconnectCamera(CameraRow2 row) => Owner.TestCameraAsync(row.Camera);

        internal Task RefreshCamera(CameraRow2 row) => Owner.RefreshAsync();

        /// <summary>
        /// A row without a device completes at once and restarts nothing.
        /// </summary>
        internal Task ReconnectCamera(CameraRow2 row) => row.Camera == null ? Task.CompletedTask : Owner.RestartDeviceAsync(row.Camera);

        /// <summary>
        /// The grid height is fitted again once the grid has loaded.
        /// </summary>
        internal void OnLoadedRefresh(object sender, RoutedEventArgs e) => Owner.FitGridHeight();

        /// <summary>
        /// The grid height is fitted again after the watched property changes.
        /// </summary>
        internal void OnPropertyChanged(object sender, DependencyPropertyChangedEventArgs e) => Owner.FitGridHeight();
    }

    /// <summary>The copy of editors' settings to the ticked channels.</summary>
    private sealed class BatchCheckHandlers
    {
        /// <summary>
        /// The window that supplies the connection, the cancellation and the saved flag.
        /// </summary>
        public MainWindow2 Owner;

        /// <summary>
        /// The editors whose Edited documents are written to each ticked channel.
        /// </summary>
        public IReadOnlyList<SettingsPanel> Source;

        /// <summary>
        /// Text shown as the result of each channel that was written.
        /// </summary>
        public string Title;

        /// <summary>
        /// Rows shown for ticking; the copy reads their Ticked state when the run starts.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TickableItem> Cameras;

        public System.Windows.Controls.CheckBox SelectAllBox;

        public System.Windows.Controls.Button CheckButton;

        /// <summary>
        /// Receives the passed-of-ticked summary at the end of a run.
        /// </summary>
        public System.Windows.Controls.TextBlock StatusText3;

        /// <summary>
        /// Ticks or unticks every row to match the select-all box. Rows that cannot be ticked
        /// ignore the set.
        /// </summary>
        internal void OnSelectAllChecked(object sender, RoutedEventArgs e)
        {
            // Only a box checked as true ticks; an unchecked or indeterminate box unticks.
            foreach (TickableItem item in Cameras) item.Ticked = SelectAllBox.IsChecked == true;
        }

        /// <summary>Writes the editors' documents, with the edits they hold, on each ticked channel and shows how each went.</summary>
        internal async void OnCheckClick(object sender, RoutedEventArgs e)
        {
            // The ticked rows are read once, before any await, so ticking during the run does not
            // change which channels are written.
            TickableItem[] ticked = Cameras.Where(item => item.Ticked).ToArray();
            // Nothing is written while an editor has no document, or holds an edit its own save refuses.
            string? refusal = Source.FirstOrDefault(editor => editor.Edited == null) is { } unread
                ? (unread.StatusLine.Text.Length > 0 ? unread.StatusLine.Text : StringTable.SectionNotReadText())
                : Source.Select(editor => editor.Problem).FirstOrDefault(problem => problem != null);
            // The button stays disabled for the whole run, which stops a second run from starting
            // on the same editors.
            CheckButton.IsEnabled = false;
            int passed = 0;
            // The editors copied from are busy (read by the copy) until it ends.
            foreach (SettingsPanel editor in Source) editor.BeginReading();
            // The finally below ends the reading state and enables the button again, whatever the
            // writes do.
            try
            {
                foreach (TickableItem item in ticked)
                {
                    // With a refusal, each ticked row is marked failed with that text and no
                    // connection is made, so passed stays 0.
                    if (refusal != null)
                    {
                        item.SetResultAndTone(StringTable.StringAt278(), refusal);
                        continue;
                    }
                    try
                    {
                        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(Owner.cancellation.Token);
                        // Each channel has 20 seconds. Because the source is linked to the
                        // window's cancellation, Stop also ends the write in progress.
                        linked.CancelAfter(TimeSpan.FromSeconds(20));
                        // A new connection is made for each channel.
                        ProbeResult client = await Owner.ConnectAsync(linked.Token);
                        // Documents are written in editor order, and an editor with no document is
                        // skipped.
                        foreach (SettingsPanel editor in Source)
                            if (editor.Edited is { } document) await client.WriteResourceAsync(document, item.Number, linked.Token);
                        // The row counts as passed only after all its writes have finished.
                        item.SetResultAndTone(StringTable.StringAt275(), Title);
                        passed++;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // Any failure except out-of-memory, including a timeout or Stop, marks
                        // only this row failed and the loop moves on. After Stop, the remaining
                        // rows fail quickly because each new linked token is already cancelled.
                        item.SetResultAndTone(StringTable.StringAt278(), DescribeError(ex));
                    }
                }
            }
            finally
            {
                // EndReading runs for every editor even when an exception escapes the loop, so
                // editors are not left busy.
                new EditorDisposer(Source).Dispose();
                CheckButton.IsEnabled = true;
            }
            // One successful channel is enough to set isSaved; this method never clears it.
            Owner.isSaved |= passed > 0;
            // Success tone only when every ticked row passed. For example, 2 of 3 gives Failure,
            // and a run with no ticked rows gives 0 of 0 with Success.
            StatusText.SetStatus(StatusText3, $"{passed}{StringTable.StringAt283()}{ticked.Length}", passed == ticked.Length ? StatusTone.Success : StatusTone.Failure);
        }
    }

    /// <summary>The cached delegates of the page's lists.</summary>
    private sealed class DelegateCache
    {
        /// <summary>
        /// Shared instance whose methods are passed as delegates in the page's queries.
        /// </summary>
        public static readonly DelegateCache Instance = new();

        public static Func<SettingsPanel, bool>? IsSavingEditor;

        public static Func<SettingsPanel, bool>? IsReadingEditor;

        public static Func<SettingsPanel, bool>? IsBusyEditor;

        internal bool HasCamera(CameraRow2 row) => row.Camera != null;

        internal bool HasCameraAlt(CameraRow2 row) => row.Camera != null;

        /// <summary>
        /// Label built from RestartAction, StringAt11 and the row's channel text.
        /// </summary>
        internal string GetCameraLabel(CameraRow2 row) => string.Concat(StringTable.RestartAction(), StringTable.StringAt11(), row.Channel);

        internal bool IsChannelConfigured(ChannelInfo channel) => channel.Configured;

        internal object GetCameraSlot(CameraRow2 row) => row.Slot;

        internal bool IsCameraTicked(CameraRow2 row) => row.Ticked;

        internal bool CanTickCamera(CameraRow2 row) => row.CanTick;

        internal bool IsCameraTickedWithDevice(CameraRow2 row) => row.Ticked && row.Camera != null;

        /// <summary>
        /// Returns Camera as non-null without checking, so it belongs after a filter such as
        /// IsCameraTickedWithDevice.
        /// </summary>
        internal CameraDevice GetCameraDevice(CameraRow2 row) => row.Camera!;

        internal string GetDeviceKey(CameraDevice device) => DescribeDevice(device);

        internal int GetDeviceSlotAlt(CameraDevice device) => device.Slot;

        /// <summary>After a restart the slot must hold the same device again.</summary>
        internal Func<CameraDevice, bool> GetDeviceMatcher(CameraDevice device) => other => MatchesCamera(other, device.Address, device.Port, device.Protocol);

        /// <summary>
        /// Groups devices by address with ordinary string keys.
        /// </summary>
        internal string GetDeviceAddressKey(CameraDevice device) => device.Address;

        internal string GetChannelGroupKey(IGrouping<string, CameraDevice> group) => group.Key;

        /// <summary>
        /// A group is represented by the slot of its first device, in the order the grouping kept.
        /// </summary>
        internal int GetChannelGroupName(IGrouping<string, CameraDevice> group) => group.First().Slot;

        internal int GetSectionKey(KeyValuePair<int, (string Address, string? Key)> entry) => entry.Key;

        /// <summary>
        /// Builds a matcher for the section's slot from its address and key; the key is passed as
        /// non-null.
        /// </summary>
        internal Func<CameraDevice, bool> GetSectionMatcher(KeyValuePair<int, (string Address, string? Key)> entry) => new ChannelMatchFilter { Channel2 = new KeyValuePair<int, (string, string)>(entry.Key, (entry.Value.Address, entry.Value.Key!)) }.MatchesChannel;

        internal int GetSectionIndex(KeyValuePair<int, (string Address, string? Key)> entry) => entry.Key;

        /// <summary>
        /// An editor counts as saving when it is busy for a reason other than reading.
        /// </summary>
        internal bool IsEditorSaving(SettingsPanel editor) => editor.Busy && !editor.Reading;

        /// <summary>
        /// Lets through every editor whose Supported value is anything other than false.
        /// </summary>
        internal bool IsEditorNotSpecial(SettingsPanel editor) => editor.Supported != false;

        internal bool IsEditorBusy(SettingsPanel editor) => editor.Busy;
    }
}
