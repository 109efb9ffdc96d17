using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CaltaRio.Core;
using App.Recovery;
using Localization;
using D;

namespace CaltaRio.App
{
    /// <summary>
    /// One row in the device tree. A device row holds its channels
    /// (profiles) as children. A placeholder row stands in for a camera
    /// that is still connecting.
    /// </summary>
    public sealed class DeviceTreeItem : INotifyPropertyChanged
    {
        private readonly CameraConfig _camera;
        private readonly CameraProfile? _profile;
        private string _name;
        private string _subtitle;
        private bool _isOnline;
        private bool _isBeyondLicense;
        private readonly ObservableCollection<DeviceTreeItem> _children = new();
        private readonly bool _isPlaceholder;
        private readonly bool _isConfigured;
        private bool _isConnected;
        private bool _isExpanded;
        private bool _isManagementSelected;
        private bool _isPlaybackSelected;
        private bool _isLiveSelected;
        private bool _isConnecting;
        private DeviceHealthState _effectiveHealth;

        public DeviceTreeItem(CameraConfig camera, CameraProfile? profile = null,
            string? name = null, string? subtitle = null, bool online = true,
            bool placeholder = false, bool configured = true, bool? connected = null)
        {
            _camera = camera;
            _profile = profile;
            _name = name ?? camera.Name;
            _subtitle = subtitle ?? TransportLabel(camera.Transport);
            _isOnline = online;
            _isPlaceholder = placeholder;
            _isConfigured = configured;
            // By default only a channel row that is online and not a placeholder starts connected.
            // A device row starts disconnected until UpdateStatus or an explicit argument says
            // otherwise.
            _isConnected = connected ?? (profile is not null && online && !placeholder);
            // The address line is built once from the camera at construction. Afterwards it
            // changes only through UpdateHealth, so later edits to the camera's host or URLs are
            // not reflected until then.
            _ipAddressLine = ResolveHost(camera) + StringTable.StringAt11() + DescribeSource(camera);
            // Any add, remove, move or reset of children raises a notification, so values derived
            // from the child list, such as PlayHint, can be refreshed by bindings.
            _children.CollectionChanged += OnChildrenChanged;
        }

        public CameraConfig Camera => _camera;

        /// <summary>The profile a channel row represents, null for a device row.</summary>
        public CameraProfile? Profile => _profile;

        public string Name
        {
            get => _name;
            private set => _name = value;
        }
        public override string ToString() => Name;

        public string Subtitle
        {
            get => _subtitle;
            private set => _subtitle = value;
        }

        /// <summary>
        /// The row's status note: the subtitle for a placeholder row, otherwise
        /// a note for the beyond-license and not-configured states.
        /// </summary>
        public string StatusNote
        {
            get
            {
                // Order matters here. A placeholder shows its own subtitle even while connecting,
                // and connecting hides the licence and configuration notes.
                if (IsPlaceholder) return Subtitle;
                if (IsConnecting) return StringTable.StringAt2();
                if (IsBeyondLicense) return StringTable.StringAt1564();
                if (!IsConfigured) return StringTable.StringAt1814();
                return StringTable.StringAt2();
            }
        }

        public bool IsBeyondLicense
        {
            get => _isBeyondLicense;
            private set => _isBeyondLicense = value;
        }

        /// <summary>
        /// Marks a row whose camera exceeds the license's device cap; such a
        /// row cannot play.
        /// </summary>
        public void SetBeyondLicense(bool beyond)
        {
            // Returning early when unchanged avoids four redundant notifications for bindings on
            // the dependent members.
            if (IsBeyondLicense == beyond) return;
            IsBeyondLicense = beyond;
            Raise(StringTable.StringAt1815());
            Raise(StringTable.StringAt1816());
            Raise(StringTable.StringAt1817());
            Raise(StringTable.StringAt1818());
        }

        /// <summary>
        /// True while the row is connecting; the row then shows the connecting state.
        /// </summary>
        public bool IsConnecting
        {
            get => _isConnecting;
            private set => _isConnecting = value;
        }

        /// <summary>
        /// Sets the device's health state, which drives <see cref="State"/> for a device row.
        /// </summary>
        internal void SetHealthState(DeviceHealthState state)
        {
            // Same guard as SetBeyondLicense. An unchanged state raises nothing.
            if (_effectiveHealth == state) return;
            _effectiveHealth = state;
            Raise(StringTable.StringAt222());
        }

        /// <summary>
        /// Visual state of the row: connecting for a placeholder or connecting row,
        /// the channel's state for a channel row, otherwise the device's health.
        /// </summary>
        public RowState State
        {
            get
            {
                // Placeholder and connecting are checked first, so a connecting channel row shows
                // Connecting rather than its enabled or disabled state.
                if (IsPlaceholder || IsConnecting) return RowState.Connecting;
                if (IsChannel)
                    return IsConfigured ? (IsConnected ? RowState.Enabled : RowState.Disabled) : RowState.NotAdded;
                // Until SetHealthState is called, the health keeps the enum's default value. Any
                // value not listed here maps to Unchecked.
                return _effectiveHealth switch
                {
                    DeviceHealthState.Online => RowState.Online,
                    DeviceHealthState.Offline => RowState.Offline,
                    DeviceHealthState.AuthFailed => RowState.AuthFailed,
                    DeviceHealthState.Restarting => RowState.Restarting,
                    DeviceHealthState.Connecting => RowState.Connecting,
                    _ => RowState.Unchecked,
                };
            }
        }

        /// <summary>
        /// The source description plus the SDK host and port, or the resolved
        /// host when the camera has no transport.
        /// </summary>
        public string DetailLine
        {
            get
            {
                string link = DescribeSource(Camera);
                string separator = StringTable.StringAt11();
                // Computed on every read from the camera, so unlike AddressLine it always follows
                // the current SdkHost and SdkPort.
                string endpoint = Camera.Transport != CameraTransport.None
                    ? $"{Camera.SdkHost}{StringTable.StringAt442()}{Camera.SdkPort}"
                    : ResolveHost(Camera);
                return link + separator + endpoint;
            }
        }

        /// <summary>
        /// The offline / down reason, or null when there is nothing to report.
        /// </summary>
        public string? Problem
        {
            get => _problem;
            private set => _problem = value;
        }

        public string AddressLine
        {
            get => _ipAddressLine;
            private set => _ipAddressLine = value;
        }

        public bool HealthKnown
        {
            get => _healthKnown;
            private set => _healthKnown = value;
        }

        public string HealthText
        {
            get => _healthText;
            private set => _healthText = value;
        }

        /// <summary>
        /// All three values are replaced together and then announced, so bindings never see the new
        /// address with the old health text.
        /// </summary>
        public void UpdateHealth(bool knownValue, string addressLine, string healthText)
        {
            HealthKnown = knownValue;
            AddressLine = addressLine;
            HealthText = healthText;
            Raise(StringTable.StringAt1819());
            Raise(StringTable.StringAt1820());
            Raise(StringTable.StringAt1821());
        }

        public static string ResolveHost(CameraConfig camera)
        {
            if (!string.IsNullOrWhiteSpace(camera.SdkHost)) return camera.SdkHost;
            // Lookup order is SdkHost, then DeviceUrl, then RtspUrl. Null, relative or unparsable
            // URLs and URLs without a host are skipped, and the fixed fallback text is returned
            // when none yields a host.
            foreach (string? url in new[] { camera.DeviceUrl, camera.RtspUrl })
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                    && uri.Host.Length > 0) return uri.Host;
            }
            return StringTable.StringAt1822();
        }

        /// <summary>
        /// Only channel children are counted, so placeholder children do not count. A device row
        /// with two or more channels gets a different lead text than one with zero or one.
        /// </summary>
        public string PlayHint =>
            (IsChannel ? StringTable.StringAt1825()
                : Children.Count(static child => child.IsChannel) > 1 ? StringTable.StringAt1824()
                : StringTable.StringAt1823())
            + StringTable.StringAt1826();

        public bool IsOnline
        {
            get => _isOnline;
            private set => _isOnline = value;
        }

        /// <summary>
        /// True for placeholder rows, shown at 72% opacity.
        /// </summary>
        public bool IsPlaceholder => _isPlaceholder;

        public bool IsConfigured => _isConfigured;

        /// <summary>
        /// Unlike CanAskToPlay, this also excludes rows beyond the licence cap. A device row needs
        /// only to be a non-placeholder, while a channel row must also be configured.
        /// </summary>
        public bool CanPlay => !IsPlaceholder && !IsBeyondLicense && (!IsChannel || IsConfigured);

        /// <summary>
        /// Same rule as CanPlay without the licence check, so a row beyond the cap still passes
        /// here.
        /// </summary>
        public bool CanAskToPlay => !IsPlaceholder && (!IsChannel || IsConfigured);

        /// <summary>
        /// Whether the device is currently connected.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            private set => _isConnected = value;
        }

        /// <summary>
        /// 42% when not connected; a placeholder row stays at 72%.
        /// </summary>
        public double Opacity => IsPlaceholder ? 0.72 : (IsConnected ? 1.0 : 0.42);

        /// <summary>
        /// Semi-bold only when <see cref="IsConnected"/>.
        /// </summary>
        public FontWeight NameWeight => IsConnected ? FontWeights.SemiBold : FontWeights.Normal;

        /// <summary>
        /// A placeholder badge wins over everything. A channel badge reflects configured and online
        /// state, and a device row shows its transport label.
        /// </summary>
        public string Badge =>
            IsPlaceholder ? StringTable.StringAt1830() :
            IsChannel
                ? (IsConfigured ? (IsOnline ? StringTable.StringAt1828() : StringTable.StringAt1827()) : StringTable.StringAt1829())
                : TransportLabel(Camera.Transport);

        /// <summary>
        /// True for a row with a profile that is not a placeholder.
        /// </summary>
        public bool IsChannel => Profile is not null && !IsPlaceholder;

        /// <summary>
        /// Whether this row's channel list is expanded.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => _isExpanded = value;
        }

        public ObservableCollection<DeviceTreeItem> Children => _children;

        public bool IsManagementSelected
        {
            get => _isManagementSelected;
            set
            {
                // Unlike playback and live selection, management selection is guarded and does not
                // cascade to children.
                if (_isManagementSelected == value) return;
                _isManagementSelected = value;
                Raise(StringTable.StringAt1831());
            }
        }

        /// <summary>
        /// Playback and live selection are independent. Selecting a row
        /// selects its children too.
        /// </summary>
        public bool IsPlaybackSelected
        {
            get => _isPlaybackSelected;
            set
            {
                // No equality guard here, so every assignment raises a notification and walks the
                // whole subtree recursively. Setting a parent overwrites whatever each child and
                // grandchild had chosen individually.
                _isPlaybackSelected = value;
                Raise(StringTable.StringAt1832());
                foreach (DeviceTreeItem child in Children) child.IsPlaybackSelected = value;
            }
        }

        public bool IsLiveSelected
        {
            get => _isLiveSelected;
            set
            {
                _isLiveSelected = value;
                Raise(StringTable.StringAt1833());
                foreach (DeviceTreeItem child in Children) child.IsLiveSelected = value;
            }
        }

        /// <summary>
        /// Playback/live status. Empty means a normal state.
        /// </summary>
        public string PlaybackNotice
        {
            get => _playbackNotice;
            private set => _playbackNotice = value;
        }

        /// <summary>True when there is notice text.</summary>
        public bool HasPlaybackNotice => PlaybackNotice.Length > 0;

        /// <summary>False means the notice is informational.</summary>
        public bool PlaybackNoticeIsFailure
        {
            get => _playbackNoticeIsFailure;
            private set => _playbackNoticeIsFailure = value;
        }

        public void SetPlaybackNotice(string text, bool isFailure = true)
        {
            PlaybackNotice = text;
            // Empty text is never a failure, even when isFailure is true, so clearing the notice
            // also clears the failure flag.
            PlaybackNoticeIsFailure = isFailure && text.Length > 0;
            Raise(StringTable.StringAt1834());
            Raise(StringTable.StringAt1835());
            Raise(StringTable.StringAt1836());
        }

        /// <summary>Placeholder row for a camera that is still connecting.</summary>
        public static DeviceTreeItem CreateConnectingItem(CameraConfig camera) => new(
            camera,
            name: StringTable.StringAt2(),
            subtitle: StringTable.StringAt2(),
            online: true,
            placeholder: true,
            configured: true) { IsConnecting = true };

        /// <inheritdoc/>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Updates the row's live facts and notifies the dependent properties.
        /// </summary>
        public void UpdateStatus(string name, string subtitle, bool online,
            bool connecting = false, string? problem = null, bool? connected = null)
        {
            // The fields are set before any notification is raised, so handlers reading dependent
            // members already see the complete new state.
            Name = name;
            Subtitle = subtitle;
            IsOnline = online;
            IsConnecting = connecting;
            Problem = problem;
            // Connection is recomputed on every update unless the caller passes it. By default a
            // placeholder or connecting row is never connected, so it drops to the reduced opacity
            // and normal weight.
            _isConnected = connected ?? (online && !connecting && !IsPlaceholder);
            Raise(StringTable.StringAt222());
            Raise(StringTable.StringAt1837());
            Raise(StringTable.StringAt1838());
            Raise(StringTable.StringAt213());
            Raise(StringTable.StringAt1839());
            Raise(StringTable.StringAt1840());
            Raise(StringTable.StringAt1816());
            Raise(StringTable.StringAt1841());
            Raise(StringTable.StringAt1842());
            Raise(StringTable.StringAt1843());
        }

        /// <summary>
        /// When the argument is omitted, the caller's member name is used as the property name.
        /// </summary>
        private void Raise([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public static string DescribeSource(CameraConfig camera)
        {
            CameraTransport transport = camera.Transport;
            // With no transport, the description depends only on whether DeviceUrl has
            // non-whitespace text.
            if (transport == CameraTransport.None)
                return string.IsNullOrWhiteSpace(camera.DeviceUrl) ? StringTable.StringAt605() : StringTable.StringAt3();
            return TransportNames.GetName(transport);
        }

        public static string TransportLabel(CameraTransport transport)
        {
            // Rows without a transport get a fixed label. Otherwise the transport name is
            // upper-cased with invariant culture, so the label does not vary with the user's
            // locale.
            if (transport == CameraTransport.None) return StringTable.StringAt1844();
            return TransportNames.GetName(transport).ToUpperInvariant();
        }

        private void OnChildrenChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
            Raise(StringTable.StringAt1845());

        /// <summary>
        /// Fields declared here are still initialised before the constructor body runs, so the
        /// health text and playback notice are set from the start.
        /// </summary>
        private string? _problem;
        private bool _healthKnown;
        private string _healthText = StringTable.StringAt1813();
        private string _ipAddressLine;
        private string _playbackNotice = StringTable.StringAt2();
        private bool _playbackNoticeIsFailure;
    }
}
