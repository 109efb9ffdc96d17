using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;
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

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    private sealed partial record EmptyRecord : ColumnSpec;

    private sealed record TypedEmptyRecord : ColumnSpec;

    private sealed class ChannelStatusConverter : IValueConverter
    {
        public static readonly ChannelStatusConverter Instance = new ChannelStatusConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ChannelInfo? channel = value as ChannelInfo;

            // A value that is not a ChannelInfo, including null, yields the table string rather
            // than an exception.
            if (channel == null)
            {
                return StringTable.StringAt2();
            }

            // When the state is unknown, the channel is shown with its name just like an online
            // channel. Only a known, unconfigured and offline channel falls through to the short
            // unconfigured form.
            if (!channel.StateKnown || channel.Configured || channel.Online)
            {
                string name = string.IsNullOrWhiteSpace(channel.Name) ? StringTable.BlankChannelName() : channel.Name;
                // The offline suffix is added only when the state is known and the channel is not
                // online.
                string suffix = channel.Online || !channel.StateKnown ? StringTable.StringAt2() : StringTable.OfflineSuffix();

                return $"{StringTable.StringAt58()}{channel.Number}{StringTable.StringAt11()}{name}{suffix}";
            }

            return $"{StringTable.StringAt58()}{channel.Number}{StringTable.UnconfiguredSuffix()}";
        }

        /// <summary>
        /// The binding is one-way, so DoNothing leaves the source untouched on edits.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    private sealed class EditorDisposer : IDisposable
    {
        private IReadOnlyList<SettingsPanel> editors;

        public EditorDisposer(IReadOnlyList<SettingsPanel> editors)
        {
            this.editors = editors;
        }

        /// <summary>
        /// This ends reading on every editor in list order. An empty list does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (SettingsPanel editor in editors)
            {
                editor.EndReading();
            }
        }
    }

    internal sealed record CameraRow(int Channel, string Label, string? Reason, string Name = "", string Kind = "");

    /// <summary>
    /// This is a channel row for a check. The tick is allowed only when the source row carries no
    /// reason, and the result and tone can be replaced later through SetResultAndTone.
    /// </summary>
    internal sealed class TickableItem : INotifyPropertyChanged
    {
        private CameraRow source;
        private bool isTicked;
        private string resultText;
        private string toneText;
        private PropertyChangedEventHandler? propertyChangedHandler;

        /// <summary>
        /// A non-null Reason marks the channel as unavailable. The reason is shown as the result
        /// and the unavailable tone is set. With no reason, both start as the same table string.
        /// </summary>
        public TickableItem(CameraRow target)
        {
            source = target;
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
        /// Tickability is fixed by the source row, because source is never replaced after
        /// construction.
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
                // Setting the same value raises nothing. A row that cannot be ticked keeps its
                // current state silently, so a bound checkbox cannot tick it.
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
        /// The tone is stored before the detail, and then two separate change notifications are
        /// raised so that bound cells for both refresh.
        /// </summary>
        internal void SetResultAndTone(string tone, string detail)
        {
            toneText = tone;
            resultText = detail;
            RaisePropertyChanged(StringTable.ChangedPropertyName());
            RaisePropertyChanged(StringTable.StringAt281());
        }

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = propertyChangedHandler;
                PropertyChangedEventHandler comparand;

                // This is a lock-free compare-and-swap loop. If another thread swaps the handler
                // between the read and the exchange, CompareExchange returns that newer delegate,
                // and the combine is retried against it. Without the retry, a concurrent subscribe
                // could be lost.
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

                // This mirrors the add loop. Delegate.Remove is retried until no other thread has
                // changed the handler in between, so a concurrent add or remove is not
                // overwritten.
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
    }

    private sealed record ChannelRecord(int Number, string Name, string Type, object Account, bool CanDelete);

    /// <summary>
    /// This row type is tickable only while it holds a camera. Its property setters are private, so
    /// outside code changes its values only through CopyFrom, which raises a change notification
    /// for each field that differs.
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

        public bool CanTick
        {
            get { return Camera != null; }
        }

        public bool Ticked
        {
            get { return isTicked; }
            set
            {
                // A row without a camera ignores tick requests. Repeating the current value raises
                // no notification.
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

                // This uses the same retry loop as the add accessor on TickableItem, so concurrent
                // subscribers are not dropped.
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

                // The remove is retried until the exchange sees an unchanged handler.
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
        /// This copies newer values into the row that is already bound, instead of replacing the
        /// row, so a grid keeps its selection and only repaints the cells whose values differ.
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

            // Camera is compared last and apart from the other fields because CanTick is derived
            // from it. When Camera changes, CanTick may flip and the tick may need to be cleared.
            // object.Equals also covers the case where either side is null.
            if (!Equals(Camera, target.Camera))
            {
                bool oldTick = CanTick;

                Camera = target.Camera;
                RaisePropertyChanged(StringTable.CameraPropertyName());

                // CanTick has no setter of its own, so bound grids learn of the change only
                // through this notification. It is raised only when the value actually flips, for
                // example from a device to null.
                if (oldTick != CanTick)
                {
                    RaisePropertyChanged(StringTable.CanTickPropertyName());
                }

                // This clears the field directly rather than going through Ticked. The setter
                // returns early once CanTick is false, so it could never untick a row whose camera
                // has just gone away.
                if (!CanTick && isTicked)
                {
                    isTicked = false;
                    RaisePropertyChanged(StringTable.StringAt211());
                }
            }
        }

        /// <summary>
        /// A notification is raised only when the default equality comparer says the value differs.
        /// Strings compare by content, so an identical refresh raises no events at all.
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
}
