/*
 * Builds, in code, a dialog that collects one camera's connection settings. On OK it checks them,
 * turns them into a ConnectionSettings held in Result, and closes with a true result. The
 * constructor lays out a seven-row, two-column grid, then wires local functions that keep the
 * fields in step. Choosing a protocol toggles panels and resets the port. Editing the address or
 * port rebuilds template stream URLs. Editing a stream URL switches to the manual template and
 * copies host and port back. Stream changes pick a matching recorder profile. The captured flags
 * isUpdating, isDirty and isLoaded stop these handlers from feeding each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using D;
using Localization;
using Playback;

namespace Support
{
    /// <summary>
    /// Add/edit dialog for one saved camera: name, protocol or stream template,
    /// address, port, credentials, and for templates the main/sub stream URLs and
    /// the recorder profile they map to. Result is set on OK.
    /// </summary>
    public sealed class CameraSetupWindow : Window
    {
        private const double UrlBoxChars = 24;

        private const double SlotListHeight = 16;

        /// <summary>The saved camera; null until confirmed.</summary>
        public ConnectionSettings Result { get; private set; }

        /// <summary>
        /// A null original means add mode. slots supplies the slot for a new camera. customs are
        /// recorder profiles, offered only for the Mesh transport. channels are existing cameras,
        /// used to show which slots already use each profile. knownPassword looks up a remembered
        /// password by host and user.
        /// </summary>
        public CameraSetupWindow(
            CameraTransport recorder, CameraDevice original, IReadOnlyList<int> slots,
            IReadOnlyList<CameraConfig> known,
            IReadOnlyList<DeviceText.CustomProtocol> customs = null,
            IReadOnlyList<CameraDevice> channels = null,
            Func<string, string, string> knownPassword = null)
        {
            // Null lists become empty so the Count checks and LINQ calls below need no null tests.
            customs ??= Array.Empty<DeviceText.CustomProtocol>();
            channels ??= Array.Empty<CameraDevice>();

            Style = (Style)FindResource(typeof(Window));
            Title = original is not null
                ? $"{StringTable.EditCameraTitle()}{original.Slot}"
                : StringTable.AddCameraTitle();
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // contentWidth is read from a resource; wide boxes use 2 * contentWidth + 16, which is
            // both columns plus the 16-unit left margin that column 1 panels get.
            double contentWidth = (double)FindResource(StringTable.StringAt228());

            // Row 0 holds the heading and rows 1 to 6 hold fields; row 3 is shared by the profile,
            // profile name, RTSP port and remote channel panels, and visibility toggling decides
            // which of them show.
            var grid = new Grid { Margin = new Thickness(24, 24, 24, 0) };
            for (int i = 0; i < 2; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 7; i++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var heading = new TextBlock
            {
                Text = Title,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14),
            };
            Grid.SetColumnSpan(heading, 2);
            grid.Children.Add(heading);

            // The recorder's own protocols first, then the known stream templates.
            var choices = ProtocolMapper.GetSupportedProtocols(recorder)
                .Where(p => p != StringTable.TemplateProtocol())
                .Select(p => new ProtocolChoice(p, null, ProtocolMapper.NormalizeProtocol(p)))
                .Concat(StreamParser.All.Select(t => new ProtocolChoice(StringTable.TemplateProtocol(), t, t.Name)))
                .ToArray();

            // Each item carries its ProtocolChoice in Tag, which SelectedChoice and FindChoiceItem
            // cast back; all template entries share the template protocol string and differ only
            // by Template.
            var protocolBox = new ComboBox { ItemsSource = choices.Select(c => new ComboBoxItem
            {
                Content = c.Label,
                Tag = c,
            }).ToArray() };

            // Casts the selected item directly, so it relies on SelectedItem having been assigned,
            // which happens just below before any caller runs.
            ProtocolChoice SelectedChoice() =>
                (ProtocolChoice)((ComboBoxItem)protocolBox.SelectedItem).Tag;

            // Uses First, so a predicate that matches no item throws InvalidOperationException.
            ComboBoxItem FindChoiceItem(Func<ProtocolChoice, bool> match) =>
                protocolBox.Items.OfType<ComboBoxItem>().First(i => match((ProtocolChoice)i.Tag));

            // When editing a camera with a known protocol, the saved main and sub URLs are matched
            // against the templates; a match selects that template, otherwise the item whose
            // protocol equals the saved one is chosen, falling back to the first item, which is
            // also the choice when adding.
            StreamTemplate selectedTemplate = original is not null && ProtocolMapper.IsKnownProtocol(original.Protocol)
                ? StreamParser.FindMatching(original.MainStream, original.SubStream)
                : null;
            protocolBox.SelectedItem = selectedTemplate is null
                ? protocolBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => ((ProtocolChoice)i.Tag).Protocol == original?.Protocol)
                    ?? (object)protocolBox.Items[0]
                : FindChoiceItem(c => c.Template?.Id == selectedTemplate.Id);

            var nameBox = new TextBox { Text = original?.Name ?? StringTable.StringAt2() };
            var addressBox = new TextBox { Text = original?.Address ?? StringTable.StringAt2() };
            // Writes only when the host differs, so an already bare address raises no TextChanged
            // and does not rebuild the stream URLs.
            addressBox.LostFocus += (sender, e) =>
            {
                // Collapse a pasted URL to its bare address.
                if (!addressBox.IsReadOnly)
                {
                    var host = AddressParser.Parse(addressBox.Text).Host;
                    if (host != addressBox.Text)
                        addressBox.Text = host;
                }
            };

            // URL boxes are as wide as both columns; inside each box the resource key used for
            // contentWidth resolves to 10000 instead.
            TextBox CreateTextBox(string text) => new()
            {
                Text = text ?? StringTable.StringAt2(),
                Width = 2 * contentWidth + 16,
                Resources = { [StringTable.StringAt228()] = 10000d },
            };

            // Uses the saved port when positive, else the recorder's default for the initially
            // selected protocol; invariant culture keeps the digits parseable by ParsePort and the
            // OK handler.
            var portBox = new TextBox { Text = (original?.Port > 0
                ? original.Port
                : ProtocolMapper.GetDefaultPort(recorder, SelectedChoice().Protocol)).ToString(CultureInfo.InvariantCulture) };
            // Falls back to 554 when no positive RTSP port was saved.
            var rtspPortBox = new TextBox { Text = (original?.RtspPort > 0 ? original.RtspPort : 554).ToString(CultureInfo.InvariantCulture) };
            var mainStreamBox = CreateTextBox(original?.MainStream);
            var subStreamBox = CreateTextBox(original?.SubStream);
            // Starts at 1, the lowest value the OK handler accepts in its 1 to 256 range.
            var remoteChannelBox = new TextBox { Text = (original?.RemoteChannel > 0 ? original.RemoteChannel : 1).ToString(CultureInfo.InvariantCulture) };
            var userBox = new TextBox { Text = original?.User ?? StringTable.DefaultUserName() };
            var passwordInput = new PasswordBox();

            // Restore the remembered password for a new camera once its address is known.
            void AutoFillPassword()
            {
                // Fills only for a new camera with a lookup and an empty password box, so it never
                // overwrites what the user typed; it runs when address or user lose focus and
                // again on OK.
                if (original is not null || knownPassword is null || passwordInput.Password.Length > 0)
                    return;
                var host = AddressParser.Parse(addressBox.Text).Host;
                if (host is not { Length: > 0 })
                    return;
                // The user is trimmed so the lookup key matches the trimmed user name that OK
                // saves.
                var password = knownPassword(host, userBox.Text.Trim());
                if (password is { Length: > 0 })
                    passwordInput.Password = password;
            }

            addressBox.LostFocus += (sender, e) => AutoFillPassword();
            userBox.LostFocus += (sender, e) => AutoFillPassword();

            (StackPanel panel, TextBlock label) AddLabeledField(string text, FrameworkElement field, int row, int column, int span = 1)
            {
                // Each field sits under its label in a StackPanel placed at the given row and
                // column; both are returned so callers can hide the panel or relabel the field.
                var label = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 3) };
                var panel = new StackPanel
                {
                    Margin = new Thickness(column == 1 ? 16 : 0, 0, 0, 14),
                    Children = { label, field },
                };
                // The label text doubles as the field's automation name.
                AutomationProperties.SetName(field, text);
                Grid.SetRow(panel, row);
                Grid.SetColumn(panel, column);
                Grid.SetColumnSpan(panel, span);
                grid.Children.Add(panel);
                return (panel, label);
            }

            AddLabeledField(StringTable.NameLabel(), nameBox, 1, 0);
            AddLabeledField(StringTable.AddressLabel(), addressBox, 1, 1);
            AddLabeledField(StringTable.ProtocolLabel(), protocolBox, 2, 0);
            // The label is kept so ApplyProtocolVisibility can rename the port field per protocol.
            var portLabel = AddLabeledField(StringTable.PortLabel(), portBox, 2, 1).label;

            // A new camera takes the first offered slot, or 0 when none is offered, which the OK
            // handler rejects with the no-slot error.
            int slot = original is null
                ? (slots.Count > 0 ? slots[0] : 0)
                : original.Slot;
            var slotChannels = DeviceText.GroupSlotsByPort(channels, slot);

            // Label is the channel label for the id, then the profile name when it is non-empty
            // and differs from that label, then either the slots already using the profile or a
            // no-stream marker when its main path is empty.
            string DescribeSlotChannel(DeviceText.CustomProtocol profile) =>
                DeviceText.FormatChannelLabel(profile.Id)
                + (profile.Name.Length > 0 && profile.Name != DeviceText.FormatChannelLabel(profile.Id)
                    ? StringTable.StringAt300() + profile.Name + StringTable.StringAt301()
                    : StringTable.StringAt2())
                + (slotChannels.TryGetValue(profile.Id, out var used)
                    ? StringTable.StringAt11() + string.Join(StringTable.SlotSeparator(), used.Select(c => $"{StringTable.StringAt58()}{c}"))
                    : profile.Main.Path.Length == 0 ? StringTable.NoStreamMarker() : StringTable.StringAt2());

            ComboBoxItem CreateSlotItem(DeviceText.CustomProtocol profile) =>
                new() { Content = DescribeSlotChannel(profile), Tag = profile.Id };

            // Profiles are sorted by id, and each item's Tag is the int id that GetSelectedChannel
            // and the preset lookup cast back.
            var slotBox = new ComboBox
            {
                ItemsSource = customs.OrderBy(p => p.Id).Select(CreateSlotItem).ToArray(),
            };
            var customNameBox = new TextBox { MaxLength = 32 };

            // Profile fields exist only for Mesh recorders with at least one profile; otherwise
            // the array is empty and later code checks its Length to skip them.
            var channelPanels = customs.Count > 0 && recorder == CameraTransport.Mesh
                ? new[]
                {
                    AddLabeledField(StringTable.ProfileLabel(), slotBox, 3, 0).panel,
                    AddLabeledField(StringTable.ProfileNameLabel(), customNameBox, 3, 1).panel,
                }
                : Array.Empty<StackPanel>();
            // Null for other transports, so every use checks for null first.
            var rtspPortPanel = recorder == CameraTransport.Rtsp
                ? AddLabeledField(StringTable.RtspPortLabel(), rtspPortBox, 3, 1).panel
                : null;
            // Shares row 3, column 0 with the profile panel; ApplyProtocolVisibility shows the
            // profile panel only with a template and this panel only without one.
            var remoteChannelPanel = AddLabeledField(StringTable.RemoteChannelLabel(), remoteChannelBox, 3, 0).panel;
            var mainStreamPanel = AddLabeledField(StringTable.MainStreamLabel(), mainStreamBox, 4, 0, 2).panel;
            var subStreamPanel = AddLabeledField(StringTable.SubStreamLabel(), subStreamBox, 5, 0, 2).panel;
            AddLabeledField(StringTable.UserLabel(), userBox, 6, 0);
            AddLabeledField(StringTable.PasswordLabel(), passwordInput, 6, 1);

            // isUpdating is true while code itself writes fields, and handlers return early on it;
            // isDirty records that the user edited the profile name so SyncStreamSelection stops
            // suggesting one.
            bool isUpdating = false;
            bool isDirty = false;
            customNameBox.TextChanged += (sender, e) =>
            {
                if (!isUpdating)
                    isDirty = true;
            };

            void RunSilently(Action action)
            {
                // The previous value is restored rather than false, so a nested silent call inside
                // another one keeps the outer suppression; finally restores it even if the action
                // throws.
                bool wasUpdating = isUpdating;
                isUpdating = true;
                try
                {
                    action();
                }
                finally
                {
                    isUpdating = wasUpdating;
                }
            }

            int ParsePort()
            {
                // Text that is not an integer from 1 to 65535 yields 554, for example "70000" or
                // "abc", so URL rebuilding always has a port; OK parses the raw text separately.
                if (!int.TryParse(portBox.Text.Trim(), out int value) || value < 1 || value > 65535)
                    return 554;
                return value;
            }

            // Returns 0 when no profile is selected.
            int GetSelectedChannel() =>
                slotBox.SelectedItem is ComboBoxItem { Tag: int id } ? id : 0;

            int presetProtocolId = 0;
            ComboBoxItem presetSlotItem = null;

            void SelectPresetSlot()
            {
                slotBox.SelectedItem = presetSlotItem;
                // First cannot fail here because presetSlotItem was found among items built from
                // the same customs list.
                customNameBox.Text = customs.First(p => p.Id == presetProtocolId).Name;
            }

            // When editing, the profile id encoded in the saved protocol is preselected silently,
            // so filling in its name does not set isDirty.
            if (original is not null)
            {
                // 0 means the saved protocol names no profile.
                presetProtocolId = DeviceText.ParseChannelId(original.Protocol);
                if (presetProtocolId > 0)
                {
                    presetSlotItem = slotBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == presetProtocolId);
                    if (presetSlotItem is not null)
                        RunSilently(SelectPresetSlot);
                }
            }

            void ApplyProtocolVisibility()
            {
                // Templates show the stream URL and profile fields and hide the remote channel;
                // plain protocols do the opposite.
                bool hasTemplate = SelectedChoice().Template is not null;
                mainStreamPanel.Visibility = subStreamPanel.Visibility = hasTemplate ? Visibility.Visible : Visibility.Collapsed;
                foreach (var panel in channelPanels)
                    panel.Visibility = hasTemplate ? Visibility.Visible : Visibility.Collapsed;
                remoteChannelPanel.Visibility = hasTemplate ? Visibility.Collapsed : Visibility.Visible;
                bool isRtsp = SelectedChoice().Protocol == StringTable.StringAt3();
                // The port reads as RTSP port for templates, as device port when the separate RTSP
                // port field is shown, and as plain port otherwise.
                portLabel.Text = hasTemplate
                    ? StringTable.RtspPortLabel()
                    : isRtsp && rtspPortPanel is not null ? StringTable.DevicePortLabel() : StringTable.PortLabel();
                if (rtspPortPanel is not null)
                    rtspPortPanel.Visibility = isRtsp ? Visibility.Visible : Visibility.Collapsed;
            }

            void RefreshStreamUrls()
            {
                var template = SelectedChoice().Template;
                // The manual template keeps the user's URLs, so only named templates rebuild both
                // URLs from the address, ParsePort and the template's paths.
                if (template is null || template.Id == StringTable.ManualTemplateId())
                    return;
                RunSilently(() =>
                {
                    mainStreamBox.Text = StreamParser.FormatUrl(addressBox.Text.Trim(), ParsePort(), template.MainPath);
                    subStreamBox.Text = StreamParser.FormatUrl(addressBox.Text.Trim(), ParsePort(), template.SubPath);
                });
            }

            void NormalizeStreamUrls()
            {
                // For the manual template each URL that parses keeps its path (Item3) but gets
                // host and port from the fields; URLs that do not parse are left as typed.
                foreach (var box in new[] { mainStreamBox, subStreamBox })
                {
                    if (StreamParser.ParseAddress(box.Text) is { } url)
                        RunSilently(() => box.Text = StreamParser.FormatUrl(addressBox.Text.Trim(), ParsePort(), url.Item3));
                }
            }

            void SelectCustomProtocol()
            {
                protocolBox.SelectedItem = FindChoiceItem(c => c.Template?.Id == StringTable.ManualTemplateId());
            }

            void OnStreamBoxChanged(TextBox box)
            {
                // Typing a URL under a named template switches to the manual template, so later
                // address or port edits keep the typed path instead of regenerating it.
                if (isUpdating || SelectedChoice().Template is null)
                    return;
                // Switching silently makes the SelectionChanged handler stop after updating
                // visibility, so the port is not reset to a default.
                if (SelectedChoice().Template.Id != StringTable.ManualTemplateId())
                    RunSilently(SelectCustomProtocol);
                // A parseable main URL copies its host (Item1) and port (Item2) into the fields
                // silently, so OnAddressOrPortChanged does not rewrite the URL being typed.
                if (box == mainStreamBox && StreamParser.ParseAddress(mainStreamBox.Text) is { } url)
                {
                    RunSilently(() =>
                    {
                        addressBox.Text = url.Item1;
                        portBox.Text = url.Item2.ToString(CultureInfo.InvariantCulture);
                    });
                }
            }

            // Pick the recorder profile matching the current streams and suggest its name.
            void SyncStreamSelection()
            {
                // Skips when there are no profile fields, when the protocol is plain, or when the
                // main URL does not parse.
                if (channelPanels.Length == 0 || SelectedChoice().Template is null)
                    return;
                if (StreamParser.ParseAddress(mainStreamBox.Text) is not { } main)
                    return;
                var sub = StreamParser.ParseAddress(subStreamBox.Text);
                // The sub endpoint is optional, and the currently selected profile id is passed
                // along with the streams.
                var match = DeviceText.FindBestProtocolMatch(
                    customs,
                    channels,
                    slot,
                    new DeviceText.StreamEndpoint(true, main.Item2, main.Item3),
                    sub is { } subUrl ? new DeviceText.StreamEndpoint(true, subUrl.Item2, subUrl.Item3) : null,
                    GetSelectedChannel());
                RunSilently(() =>
                {
                    // A match selects its profile by id (Item1); First relies on that id being one
                    // of the listed profiles.
                    if (match is { } preset)
                        slotBox.SelectedItem = slotBox.Items.OfType<ComboBoxItem>().First(i => (int)i.Tag == preset.Item1);
                    // A name the user typed is kept; only the profile selection follows the
                    // streams.
                    if (isDirty)
                        return;
                    // A match whose Item2 is false offers its profile's stored name; any other
                    // outcome starts from an empty name.
                    string name = match is { } found && !found.Item2
                        ? customs.First(p => p.Id == found.Item1).Name
                        : StringTable.StringAt2();
                    // An empty name, or one that parses as a channel id, is replaced by one built
                    // from temporary settings holding the slot, the main URL's host and port, and
                    // both trimmed URLs.
                    customNameBox.Text = name.Length > 0 && DeviceText.ParseChannelId(name) == 0
                        ? name
                        : DeviceText.BuildProtocolName(new ConnectionSettings(
                            slot,
                            StringTable.StringAt2(),
                            StringTable.TemplateProtocol(),
                            main.Item1,
                            main.Item2,
                            StringTable.StringAt2(),
                            StringTable.StringAt2(),
                            mainStreamBox.Text.Trim(),
                            subStreamBox.Text.Trim(),
                            0,
                            StringTable.StringAt2(),
                            0,
                            0));
                });
            }

            // Sets the initial panel visibility for the preselected protocol before any handler is
            // attached.
            ApplyProtocolVisibility();
            bool isLoaded = false;

            protocolBox.SelectionChanged += (sender, e) =>
            {
                ApplyProtocolVisibility();
                // Visibility always updates, but field resets are skipped during construction and
                // for silent selections such as the switch to the manual template.
                if (!isLoaded || isUpdating)
                    return;
                var choice = SelectedChoice();
                // The port resets to the protocol default unless a template is chosen and the main
                // URL already parses, in which case the current port text stays.
                if (choice.Template is null || !StreamParser.ParseAddress(mainStreamBox.Text).HasValue)
                    RunSilently(() => portBox.Text = ProtocolMapper.GetDefaultPort(recorder, choice.Protocol).ToString(CultureInfo.InvariantCulture));
                RefreshStreamUrls();
                SyncStreamSelection();
            };

            void OnAddressOrPortChanged()
            {
                if (isUpdating || SelectedChoice().Template is null)
                    return;
                // Under the manual template, address and port edits only rewrite host and port
                // inside the existing URLs; named templates rebuild them.
                if (SelectedChoice().Template.Id == StringTable.ManualTemplateId())
                {
                    NormalizeStreamUrls();
                    return;
                }
                RefreshStreamUrls();
            }

            addressBox.TextChanged += (sender, e) => OnAddressOrPortChanged();
            portBox.TextChanged += (sender, e) => OnAddressOrPortChanged();
            // Each stream box first handles the template switch and copy-back, then re-matches the
            // profile.
            mainStreamBox.TextChanged += (sender, e) =>
            {
                OnStreamBoxChanged(mainStreamBox);
                SyncStreamSelection();
            };
            subStreamBox.TextChanged += (sender, e) =>
            {
                OnStreamBoxChanged(subStreamBox);
                SyncStreamSelection();
            };

            // A new camera gets template URLs built from the default fields while an edit keeps
            // its saved URLs; profile matching runs in both cases before isLoaded lets protocol
            // changes reset the port.
            if (original is null)
                RefreshStreamUrls();
            SyncStreamSelection();
            isLoaded = true;

            // The field grid fills the first row and the footer with status text and buttons sits
            // in an auto-height row below it.
            var dialogContent = new Grid();
            dialogContent.RowDefinitions.Add(new RowDefinition());
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.Children.Add(grid);
            // MaxWidth equals the URL box width so the status text wraps within the field area.
            var footerPanel = new StackPanel
            {
                Margin = new Thickness(24, 0, 24, 14),
                MaxWidth = 2 * contentWidth + 16,
            };
            Grid.SetRow(footerPanel, 1);
            dialogContent.Children.Add(footerPanel);
            var status = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
                Visibility = Visibility.Collapsed,
            };
            footerPanel.Children.Add(status);
            var buttons = new DockPanel { LastChildFill = false };
            footerPanel.Children.Add(buttons);
            var ok = new Button
            {
                Content = original is null ? StringTable.AddCameraTitle() : StringTable.SaveText(),
                IsDefault = true,
                MinWidth = 130,
                Style = (Style)FindResource(StringTable.AccentButtonStyle()),
            };
            var cancel = new Button { Content = StringTable.CancelText(), IsCancel = true, MinWidth = 80 };
            // Zero right margin lines OK up with the right edge; both buttons dock right, so OK,
            // added first, is outermost and Cancel sits to its left.
            ok.Margin = new Thickness(ok.Margin.Left, ok.Margin.Top, 0, ok.Margin.Bottom);
            DockPanel.SetDock(ok, Dock.Right);
            DockPanel.SetDock(cancel, Dock.Right);
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            Content = dialogContent;
            ok.Click += (sender, e) =>
            {
                try
                {
                    // Fills a remembered password first so the password check below sees it.
                    AutoFillPassword();
                    var choice = SelectedChoice();
                    // Only checks that the port is an integer; with a template it is replaced by
                    // the main URL's port.
                    if (!int.TryParse(portBox.Text.Trim(), out int port))
                        throw new ArgumentException(StringTable.InvalidPortError());
                    // A password is required only when adding a camera on a plain protocol.
                    if (original is null && passwordInput.Password.Length == 0 && choice.Template is null)
                        throw new ArgumentException(StringTable.PasswordRequiredError());
                    if (slot == 0)
                        throw new ArgumentException(StringTable.NoSlotError());
                    string host = AddressParser.Parse(addressBox.Text).Host;
                    string mainUrl = StringTable.StringAt2();
                    string subUrl = StringTable.StringAt2();
                    // Named templates need an address, while the manual template takes its host
                    // from the main URL.
                    if (choice.Template is { } template && template.Id != StringTable.ManualTemplateId()
                        && addressBox.Text.Trim().Length == 0)
                        throw new ArgumentException(StringTable.AddressRequiredError());
                    if (choice.Template is not null)
                    {
                        // The main URL must parse, and its host and port override the address and
                        // port fields.
                        if (StreamParser.ParseAddress(mainStreamBox.Text) is not { } url)
                            throw new ArgumentException(StringTable.MainStreamInvalidError());
                        mainUrl = mainStreamBox.Text.Trim();
                        subUrl = subStreamBox.Text.Trim();
                        port = url.Item2;
                        host = url.Item1;
                    }
                    // The profile id and name are saved only when a template is chosen and profile
                    // fields exist; otherwise 0 and an empty name are stored.
                    bool hasProfile = choice.Template is not null && channelPanels.Length != 0;
                    int rtspPort = 0;
                    // The RTSP port is checked to 1 to 65535 only while its panel is visible;
                    // otherwise 0 is saved.
                    if (rtspPortPanel is { Visibility: Visibility.Visible }
                        && (!int.TryParse(rtspPortBox.Text.Trim(), out rtspPort) || rtspPort < 1 || rtspPort > 65535))
                        throw new ArgumentException(StringTable.RtspPortInvalidError());
                    int remoteChannel = 0;
                    // The remote channel is checked to 1 to 256 only for plain protocols;
                    // templates save 0.
                    if (choice.Template is null
                        && (!int.TryParse(remoteChannelBox.Text.Trim(), out remoteChannel) || remoteChannel < 1 || remoteChannel > 256))
                        throw new ArgumentException(StringTable.RemoteChannelInvalidError());
                    var settings = new ConnectionSettings(
                        slot,
                        nameBox.Text.Trim(),
                        choice.Protocol,
                        host,
                        port,
                        userBox.Text.Trim(),
                        passwordInput.Password,
                        mainUrl,
                        subUrl,
                        hasProfile ? GetSelectedChannel() : 0,
                        hasProfile ? customNameBox.Text.Trim() : StringTable.StringAt2(),
                        rtspPort,
                        remoteChannel);
                    // Endpoint validation may throw too, and its message goes through the same
                    // mapping in the catch block.
                    ProtocolMapper.ValidateEndpoint(recorder, settings);
                    // Result is set only after every check passes, so it stays null when the
                    // dialog closes any other way.
                    Result = settings;
                    DialogHost.CloseWithResult(this, true);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Pick the control whose value must change first.
                    Control focus = ex.Message switch
                    {
                        var m when m == StringTable.InvalidPortError() => portBox,
                        var m when m == StringTable.RtspPortInvalidError() => rtspPortBox,
                        var m when m == StringTable.RemoteChannelInvalidError() => remoteChannelBox,
                        var m when m == StringTable.AddressRequiredError() => addressBox,
                        var m when m == StringTable.UserInvalidError() => userBox,
                        var m when m == StringTable.PasswordRequiredError() => passwordInput,
                        var m when m == StringTable.NameInvalidError() => nameBox,
                        var m when m == StringTable.MainStreamInvalidError() => mainStreamBox,
                        var m when m == StringTable.SubStreamInvalidError() => subStreamBox,
                        var m when m == StringTable.SubStreamAddressError() => subStreamBox,
                        _ => null,
                    };
                    // Only visible controls receive focus, so a hidden field such as the RTSP port
                    // on another protocol is not focused.
                    if (focus is { IsVisible: true })
                        TextFieldFocus.FocusAndSelect(focus);
                    // Exceptions other than ArgumentException are described by MainWindow, and
                    // ArgumentException messages without a mapping are shown as they are.
                    status.Text = ex is not ArgumentException ? MainWindow.DescribeException(ex) : ex.Message switch
                    {
                        var m when m == StringTable.InvalidPortError() => StringTable.InvalidPortMessage(),
                        var m when m == StringTable.RtspPortInvalidError() => StringTable.RtspPortInvalidMessage(),
                        var m when m == StringTable.RemoteChannelInvalidError() => StringTable.RemoteChannelInvalidMessage(),
                        var m when m == StringTable.AddressRequiredError() => StringTable.AddressRequiredMessage(),
                        var m when m == StringTable.UserInvalidError() => StringTable.UserInvalidMessage(),
                        var m when m == StringTable.PasswordRequiredError() => StringTable.PasswordRequiredMessage(),
                        var m when m == StringTable.NameInvalidError() => StringTable.NameInvalidMessage(),
                        var m when m == StringTable.NoSlotError() => StringTable.NoSlotMessage(),
                        var m when m == StringTable.MainStreamInvalidError() => StringTable.MainStreamInvalidMessage(),
                        var m when m == StringTable.SubStreamInvalidError() => StringTable.SubStreamInvalidMessage(),
                        var m when m == StringTable.SubStreamAddressError() => StringTable.SubStreamAddressMessage(),
                        var m when m == StringTable.StreamValidationError() => StringTable.StreamValidationMessage(),
                        _ => ex.Message,
                    };
                    // A resource reference for the colour means it follows later resource changes.
                    status.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
                    status.Visibility = Visibility.Visible;
                }
            };
        }

        /// <summary>One entry of the protocol dropdown: a recorder protocol, or a stream template.</summary>
        private sealed record ProtocolChoice(string Protocol, StreamTemplate Template, string Label);
    }
}
