/*
 * Builds a settings dialog entirely in code. The constructor creates each control, sets its
 * starting state from UserSettings.Current and the startup registration, then stacks the controls
 * into titled sections inside a scrolling panel, with Cancel and Save docked below it.
 * SaveSettings reads every control back into a clone of the current settings, syncs the startup
 * registration, saves, reapplies the runtime environment and the mode policy, and closes the
 * dialog with a true result. Combo boxes keep their values in item tags, so SelectByTag and
 * GetSelectedTag map settings to items and back. Optional constructor delegates decide whether the
 * recovery and accounts sections appear.
 */
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using Playback;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Orientation = System.Windows.Controls.Orientation;

namespace Support;

internal sealed partial class SettingsWindow : Window
{
    private readonly System.Windows.Controls.RadioButton connectAllRadio;
    private readonly System.Windows.Controls.RadioButton connectFourRadio;
    private readonly System.Windows.Controls.RadioButton connectNoneRadio;
    private readonly System.Windows.Controls.CheckBox restoreLiveCheck;
    private readonly System.Windows.Controls.CheckBox startWithWindowsCheck;
    private readonly System.Windows.Controls.CheckBox startFullScreenCheck;
    private readonly System.Windows.Controls.RadioButton machineAutoRadio;
    private readonly System.Windows.Controls.RadioButton machineBalancedRadio;
    private readonly System.Windows.Controls.RadioButton machineLightRadio;
    private readonly System.Windows.Controls.CheckBox autoStreamCheck;
    private readonly System.Windows.Controls.ComboBox decodingCombo;
    private readonly System.Windows.Controls.CheckBox smartOverlayCheck;
    private readonly System.Windows.Controls.CheckBox alwaysMutedCheck;
    private readonly System.Windows.Controls.CheckBox autoReconnectCheck;
    private readonly System.Windows.Controls.ComboBox reconnectDelayCombo;
    /// <summary>
    /// Pairs each look radio with the InterfaceLook it stands for, so loading and saving search
    /// this array instead of keeping one field per look. The first entry is the fallback when the
    /// stored look matches no entry.
    /// </summary>
    private readonly (System.Windows.Controls.RadioButton Button, InterfaceLook Look)[] lookOptions;
    private readonly System.Windows.Controls.CheckBox motionEffectsCheck;
    private readonly System.Windows.Controls.CheckBox searchHighlightCheck;
    private readonly System.Windows.Controls.CheckBox autoErrorReportsCheck;
    private readonly System.Windows.Controls.ComboBox trackLogDaysCombo;
    private readonly System.Windows.Controls.RadioButton motionFadeRadio;
    private readonly System.Windows.Controls.RadioButton motionSlideUpRadio;
    private readonly System.Windows.Controls.RadioButton motionZoomRadio;
    private readonly System.Windows.Controls.TextBlock statusLine;
    /// <summary>
    /// Set from the mode panel builder's second item. It is called only at save time to get the
    /// filter handed to AccessGuard.ApplyPolicy, so choices made in that panel take effect only on
    /// Save.
    /// </summary>
    private Func<DataRootFilter> modeSelection;
    // The AI folder chosen in this window, kept when the settings are saved.
    private string? aiFolder;

    /// <summary>
    /// All four delegates are optional. The recovery section needs both backup and restore;
    /// automatic only adds a third button inside that section; cameras turns on the accounts
    /// section. Each recovery delegate gets this window as owner and returns a message or null,
    /// which goes to ShowResult.
    /// </summary>
    public SettingsWindow(
        Func<Window, System.Threading.Tasks.Task<string?>>? backup = null,
        Func<Window, System.Threading.Tasks.Task<string?>>? restore = null,
        Func<IReadOnlyList<CameraConfig>>? cameras = null,
        Func<Window, System.Threading.Tasks.Task<string?>>? automatic = null)
    {
        // The three radios of each set share one group name, so WPF keeps exactly one checked
        // inside that set while the sets stay independent of each other.
        connectAllRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3283(), GroupName = StringTable.StringAt3284() };
        connectFourRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3285(), GroupName = StringTable.StringAt3284() };
        connectNoneRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3286(), GroupName = StringTable.StringAt3284() };
        restoreLiveCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3287() };
        startWithWindowsCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3288() };
        startFullScreenCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3289() };
        machineAutoRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt400(), GroupName = StringTable.StringAt3290() };
        machineBalancedRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt399(), GroupName = StringTable.StringAt3290() };
        machineLightRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt398(), GroupName = StringTable.StringAt3290() };
        autoStreamCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3291() };
        decodingCombo = EnvironmentSetup.CreateDecodingCombo();
        smartOverlayCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3292() };
        alwaysMutedCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3293() };
        autoReconnectCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3294() };
        // The tags hold the delay values 0, 5, 15, 30 and 60. A stored delay outside this list,
        // such as 10, matches no tag, and SelectByTag falls back to the first item (tag 0).
        reconnectDelayCombo = CreateOptionCombo(
            (StringTable.StringAt3295(), 0),
            (StringTable.StringAt3296(), 5),
            (StringTable.StringAt3297(), 15),
            (StringTable.StringAt3298(), 30),
            (StringTable.StringAt3299(), 60));
        lookOptions =
        [
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt1517(), GroupName = StringTable.StringAt3300() }, InterfaceLook.ThreeD),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3301(), GroupName = StringTable.StringAt3300() }, InterfaceLook.TwoD),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3302(), GroupName = StringTable.StringAt3300() }, InterfaceLook.Compact),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3303(), GroupName = StringTable.StringAt3300() }, InterfaceLook.Mixed),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3304(), GroupName = StringTable.StringAt3300() }, InterfaceLook.Fluent),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3305(), GroupName = StringTable.StringAt3300() }, InterfaceLook.HighContrast),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3306(), GroupName = StringTable.StringAt3300() }, InterfaceLook.ColorBlind),
            (new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3307(), GroupName = StringTable.StringAt3300() }, InterfaceLook.Monochrome)
        ];
        motionEffectsCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3308() };
        searchHighlightCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3309() };
        autoErrorReportsCheck = new System.Windows.Controls.CheckBox { Content = StringTable.StringAt3310() };
        // The tag 0 entry is last here, so a stored value outside the list (for example 5) falls
        // back to the first item, tag 3, not to 0.
        trackLogDaysCombo = CreateOptionCombo((StringTable.StringAt3311(), 3), (StringTable.StringAt3312(), 7), (StringTable.StringAt3313(), 14), (StringTable.StringAt3314(), 30), (StringTable.StringAt3315(), 0));
        motionFadeRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3316(), GroupName = StringTable.StringAt719() };
        motionSlideUpRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3317(), GroupName = StringTable.StringAt719() };
        motionZoomRadio = new System.Windows.Controls.RadioButton { Content = StringTable.StringAt3318(), GroupName = StringTable.StringAt719() };
        statusLine = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };

        Style = (Style)FindResource(typeof(Window));
        Title = StringTable.StringAt3319();
        Width = 680;
        Height = 760;
        MinHeight = 420;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binds the status line before any SetStatus call can write to it from the handlers below.
        StatusText.AttachTextBinding(statusLine);
        var current = UserSettings.Current;
        (current.StartupConnect switch { StartupConnect.FourAtATime => connectFourRadio, StartupConnect.None => connectNoneRadio, _ => connectAllRadio }).IsChecked = true;
        restoreLiveCheck.IsChecked = current.RestoreLive;
        // Shows the real startup registration rather than the stored StartWithWindows value, which
        // is why SaveSettings compares against the registration before changing it.
        startWithWindowsCheck.IsChecked = StartupRegistration.IsStartupEnabled();
        startFullScreenCheck.IsChecked = current.StartFullScreen;
        (current.Machine switch { MachineProfile.Balanced => machineBalancedRadio, MachineProfile.Light => machineLightRadio, _ => machineAutoRadio }).IsChecked = true;
        autoStreamCheck.IsChecked = current.AutoStream;
        SelectByTag(decodingCombo, current.VideoDecoding);
        smartOverlayCheck.IsChecked = current.ShowSmartOverlay;
        alwaysMutedCheck.IsChecked = current.AlwaysMuted;
        autoReconnectCheck.IsChecked = current.AutoReconnect;
        SelectByTag(reconnectDelayCombo, current.ReconnectDelaySeconds);
        // The delay combo is enabled only while the auto-reconnect box allows it, through a
        // binding. The delay is still read and saved while the combo is disabled.
        reconnectDelayCombo.SetBinding(IsEnabledProperty, new Binding(StringTable.StringAt3004()) { Source = autoReconnectCheck });
        (lookOptions.FirstOrDefault(look => look.Look == current.Look).Button ?? lookOptions[0].Button).IsChecked = true;
        motionEffectsCheck.IsChecked = current.MotionEffects;
        searchHighlightCheck.IsChecked = current.SearchHighlight;
        autoErrorReportsCheck.IsChecked = current.AutoErrorReports;
        SelectByTag(trackLogDaysCombo, current.TrackLogDays);
        (current.MotionStyle switch { MotionStyle.SlideUp => motionSlideUpRadio, MotionStyle.Zoom => motionZoomRadio, _ => motionFadeRadio }).IsChecked = true;

        var root = new System.Windows.Controls.StackPanel { Margin = new Thickness(20, 14, 20, 8) };
        root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = StringTable.StringAt3319(),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 3)
        });
        AddSection(root, StringTable.StringAt3320(), CreateNote(StringTable.StringAt3321()), connectAllRadio, connectFourRadio, connectNoneRadio, restoreLiveCheck, startWithWindowsCheck, startFullScreenCheck);
        // Hardware detection runs each time the window is built. It only feeds the hint text; the
        // machine radios keep the stored choice.
        var decision = HardwareProbe.Detect();
        // Maps the detected level to a profile and then to the same string table entries the
        // machine radios use as labels, so the advice names a visible option.
        var advice = UserSettings.LevelToProfile(TextFormatter.ToMachineLevel(decision)) switch
        {
            MachineProfile.Balanced => StringTable.StringAt399(),
            MachineProfile.Light => StringTable.StringAt398(),
            _ => StringTable.StringAt400()
        };
        AddSection(
            root,
            StringTable.StringAt3322(),
            CreateHint(
                $"{StringTable.StringAt3323()}{TextFormatter.Describe(decision)}{StringTable.StringAt3324()}{advice}{StringTable.StringAt381()}"),
            machineAutoRadio,
            machineBalancedRadio,
            machineLightRadio,
            autoStreamCheck,
            CreateLabeled(StringTable.StringAt3325(), decodingCombo),
            CreateActionButton(StringTable.StringAt3326(), async () =>
            {
                // Opens the target through the shell. A failure of the two caught types is only
                // written to the audit log and not shown to the user; other exception types are
                // not caught here.
                try
                {
                    var startInfo = new ProcessStartInfo(StringTable.StringAt3339()) { UseShellExecute = true };
                    Process.Start(startInfo);
                }
                catch (Exception exception) when (
                    exception is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // Only the exception's type name goes into the audit entry.
                    CaltaRio.App.App.Audit.Record(StringTable.StringAt3340(), StringTable.StringAt299(), default, exception.GetType().Name);
                }
            }));
        AddSection(root, StringTable.StringAt3327(), smartOverlayCheck, alwaysMutedCheck, autoReconnectCheck, reconnectDelayCombo);
        // Read-only, so the shown path changes only through the picker button. It starts at the
        // current storage root.
        var aiFolderBox = new System.Windows.Controls.TextBox { Text = StoragePaths.Root, IsReadOnly = true, MinWidth = 360 };
        var aiFolderRow = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
        aiFolderRow.Children.Add(aiFolderBox);
        aiFolderRow.Children.Add(CreateActionButton(StringTable.pk(), () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = StringTable.aCq(), InitialDirectory = StoragePaths.Root };
            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as a cancel.
            if (dialog.ShowDialog(this) == true)
            {
                try
                {
                    // The AI data goes along to the new folder, which must take writes; the folder
                    // itself is kept when the settings are saved.
                    StoragePaths.CopyDataTo(dialog.FolderName);
                    // Set only after the copy succeeds, so a failed copy leaves the earlier choice
                    // and the box unchanged. The data is copied at pick time, and pressing Cancel
                    // afterwards leaves that copy in place without recording the folder.
                    aiFolder = dialog.FolderName;
                    aiFolderBox.Text = dialog.FolderName;
                }
                catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
                {
                    StatusText.SetStatus(statusLine, StringTable.StringAt1713() + MainWindow.DescribeException(exception), StatusTone.Failure, true);
                }
            }
            // The work above is synchronous; a completed task satisfies the Func<Task> shape that
            // CreateActionButton expects.
            return System.Threading.Tasks.Task.CompletedTask;
        }));
        AddSection(root, StringTable.aCq(), aiFolderRow);
        AddSection(root, StringTable.StringAt3328(), autoErrorReportsCheck, CreateLabeled(StringTable.StringAt3329(), trackLogDaysCombo));
        // The look radios go in a wrap panel, so they flow onto more rows in a narrow window; the
        // right margin keeps them apart.
        var look = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var item in lookOptions)
        {
            item.Button.Margin = new Thickness(0, 0, 20, 3);
            look.Children.Add(item.Button);
        }
        var motion = new System.Windows.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 2, 0, 2)
        };
        // The collection expression is cast to an array so the foreach has a concrete collection
        // type.
        foreach (System.Windows.Controls.RadioButton option in (System.Windows.Controls.RadioButton[])[motionFadeRadio, motionSlideUpRadio, motionZoomRadio])
        {
            option.Margin = new Thickness(0, 0, 18, 0);
            motion.Children.Add(option);
        }
        // The motion style row is enabled only while the motion effects box allows it, using the
        // same kind of binding as the reconnect delay combo.
        motion.SetBinding(IsEnabledProperty, new Binding(StringTable.StringAt3004()) { Source = motionEffectsCheck });
        AddSection(
            root,
            StringTable.StringAt3330(),
            CreateNote(StringTable.StringAt3331()),
            look,
            motionEffectsCheck,
            motion,
            searchHighlightCheck);
        // The builder returns a tuple: Item1 is the panel shown here, and Item2 is the function
        // stored in modeSelection for use on save.
        var guide = ModePanelBuilder.BuildModePanel();
        var guidePanel = guide.Item1;
        var runGuide = guide.Item2;
        modeSelection = runGuide;
        AddSection(
            root,
            StringTable.StringAt3332(),
            guidePanel);
        // Recovery needs both delegates; with only one of them, no recovery section is added at
        // all.
        if (backup is not null && restore is not null)
        {
            var recovery = new System.Windows.Controls.WrapPanel();
            recovery.Children.Add(CreateActionButton(StringTable.StringAt3333(), async () =>
            {
                var error = await backup(this);
                ShowResult(error);
            }));
            recovery.Children.Add(CreateActionButton(StringTable.StringAt3334(), async () =>
            {
                var error = await restore(this);
                ShowResult(error);
            }));
            if (automatic is not null)
                recovery.Children.Add(CreateActionButton(StringTable.StringAt3335(), async () =>
                {
                    var error = await automatic(this);
                    ShowResult(error);
                }));
            AddSection(root, StringTable.StringAt3336(), recovery);
        }
        if (cameras is not null)
            AddSection(root, StringTable.StringAt3337(), AccountsPanel.BuildAccountsContent(this, cameras));
        // Added last so the status line sits under every section inside the scrolling content.
        root.Children.Add(statusLine);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(20, 8, 20, 14)
        };
        // IsCancel lets Escape trigger this button, which closes the dialog without running
        // SaveSettings.
        var cancel = new System.Windows.Controls.Button
        {
            Content = StringTable.StringAt508(),
            IsCancel = true,
            MinWidth = 82
        };
        // IsDefault lets Enter trigger Save from anywhere in the window.
        var save = new System.Windows.Controls.Button
        {
            Content = StringTable.StringAt328(),
            IsDefault = true,
            MinWidth = 110,
            Style = (Style)FindResource(StringTable.StringAt507())
        };
        save.Click += (_, _) => SaveSettings();
        buttons.Children.Add(cancel);
        buttons.Children.Add(save);
        var host = new System.Windows.Controls.DockPanel();
        // The buttons are docked and added before the scroll viewer, so the last child fills the
        // remaining space and the buttons stay visible while the content scrolls. Adding them in
        // the other order would change the layout.
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        host.Children.Add(buttons);
        host.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = host;
    }

    /// <summary>
    /// Every change is written to the object returned by Clone, and only UserSettings.Save hands it
    /// over. Any failure caught below keeps the window open and closes nothing.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            var settings = UserSettings.Current.Clone();
            // The four radio wins first, then none; if neither is checked, the result is
            // Connected.
            settings.StartupConnect = connectFourRadio.IsChecked == true ? StartupConnect.FourAtATime
                : connectNoneRadio.IsChecked == true ? StartupConnect.None : StartupConnect.Connected;
            settings.RestoreLive = restoreLiveCheck.IsChecked == true;
            settings.StartWithWindows = startWithWindowsCheck.IsChecked == true;
            settings.StartFullScreen = startFullScreenCheck.IsChecked == true;
            settings.Machine = machineBalancedRadio.IsChecked == true ? MachineProfile.Balanced
                : machineLightRadio.IsChecked == true ? MachineProfile.Light : MachineProfile.Automatic;
            settings.AutoStream = autoStreamCheck.IsChecked == true;
            // GetSelectedTag returns null when nothing is selected or the tag is not a string, and
            // then a fixed string table entry is used instead.
            settings.VideoDecoding = GetSelectedTag<string>(decodingCombo) ?? StringTable.StringAt359();
            settings.ShowSmartOverlay = smartOverlayCheck.IsChecked == true;
            settings.AlwaysMuted = alwaysMutedCheck.IsChecked == true;
            settings.AutoReconnect = autoReconnectCheck.IsChecked == true;
            // GetSelectedTag gives 0 for an int when no item is selected, which is the same as the
            // first delay option.
            settings.ReconnectDelaySeconds = GetSelectedTag<int>(reconnectDelayCombo);
            // If no look radio is checked, FirstOrDefault yields a default tuple and Look takes
            // the enum's default value.
            settings.Look = lookOptions.FirstOrDefault(look => look.Button.IsChecked == true).Look;
            settings.MotionEffects = motionEffectsCheck.IsChecked == true;
            settings.SearchHighlight = searchHighlightCheck.IsChecked == true;
            settings.AutoErrorReports = autoErrorReportsCheck.IsChecked == true;
            settings.TrackLogDays = GetSelectedTag<int>(trackLogDaysCombo);
            settings.MotionStyle = motionSlideUpRadio.IsChecked == true ? MotionStyle.SlideUp
                : motionZoomRadio.IsChecked == true ? MotionStyle.Zoom : MotionStyle.Fade;
            // The with expression replaces AiFolder only when the picker copy succeeded; otherwise
            // the folder from the clone is kept.
            if (aiFolder is not null)
                settings = settings with { AiFolder = aiFolder };
            // The startup registration is changed only when the choice differs from the current
            // registration, so an unchanged box does not touch it.
            if (settings.StartWithWindows != StartupRegistration.IsStartupEnabled())
                StartupRegistration.SetStartup(settings.StartWithWindows);
            UserSettings.Save(settings);
            // Workers and players started from now on take the decoding choice just saved.
            EnvironmentSetup.ApplyRuntimeEnvironment();
            // The mode policy is applied after the settings are saved, and only when a selection
            // function was set.
            if (modeSelection is not null)
                AccessGuard.ApplyPolicy(modeSelection());
            CaltaRio.App.App.Audit.Record(StringTable.StringAt3338(), StringTable.StringAt1123());
            // Reached only when every step above succeeded, so a true result means the settings
            // were saved.
            DialogHost.CloseWithResult(this, true);
        }
        catch (Exception exception) when (
            exception is ArgumentException or System.IO.IOException or
            UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An ArgumentException message is shown as it is; the other caught types get a failure
            // label plus the described exception.
            StatusText.SetStatus(
                statusLine,
                exception is ArgumentException ? exception.Message : StringTable.StringAt1713() + MainWindow.DescribeException(exception),
                StatusTone.Failure,
                true);
        }
    }

    /// <summary>
    /// A null log means the action had nothing to report. A log starting with the failure prefix
    /// entry, compared ordinally, is shown in the failure tone and also in a warning dialog; any
    /// other log is shown as a success.
    /// </summary>
    private void ShowResult(string? log)
    {
        if (log is null) return;
        var isFailure = log.StartsWith(StringTable.StringAt1286(), StringComparison.Ordinal);
        StatusText.SetStatus(statusLine, log, isFailure ? StatusTone.Failure : StatusTone.Success, true);
        if (isFailure)
            MessageDialog.Show(this, log, Title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, null, null, null);
    }

    /// <summary>
    /// Equals(object, object) compares the boxed tag with the boxed value, so a stored int matches
    /// an int tag of the same number. When nothing matches, the first item is selected.
    /// </summary>
    private static void SelectByTag<T>(System.Windows.Controls.ComboBox combo, T value) =>
        combo.SelectedItem = combo.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(item =>
            Equals(item.Tag, value)) ?? combo.Items[0];

    /// <summary>
    /// The property pattern matches only when the tag really is of type T. Otherwise, or with no
    /// selection, the result is default: null for string and 0 for int.
    /// </summary>
    private static T? GetSelectedTag<T>(System.Windows.Controls.ComboBox combo) =>
        combo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: T value }
            ? value
            : default;

    /// <summary>
    /// Adds a header and then the items in order to the parent. Items with a zero top margin get a
    /// uniform 2-unit vertical margin. TextBlocks and items with their own top margin, such as
    /// labeled rows and action buttons, keep theirs.
    /// </summary>
    private static void AddSection(
        System.Windows.Controls.Panel parent,
        string title,
        params System.Windows.UIElement[] items)
    {
        var header = new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 14, 0, 3)
        };
        // A resource reference, not a fixed brush, so the header color follows changes to that
        // resource at run time.
        header.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, StringTable.StringAt17());
        parent.Children.Add(header);
        foreach (var item in items)
        {
            if (item is FrameworkElement element && element.Margin.Top == 0 &&
                item is not System.Windows.Controls.TextBlock)
                element.Margin = new Thickness(0, 2, 0, 2);
            parent.Children.Add(item);
        }
    }

    /// <summary>
    /// A combo of the given options, each item tagged with its value, so SelectByTag and
    /// GetSelectedTag find it by value.
    /// </summary>
    private static System.Windows.Controls.ComboBox CreateOptionCombo(params (string Text, int Value)[] options)
    {
        var combo = new System.Windows.Controls.ComboBox { MinWidth = 180, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var (text, value) in options)
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = text, Tag = value });
        return combo;
    }

    private static System.Windows.Controls.TextBlock CreateNote(string text) =>
        new() { Text = text, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>
    /// Places the label above the control in one vertical stack; the 3-unit top margin keeps
    /// AddSection from replacing it.
    /// </summary>
    private static System.Windows.Controls.StackPanel CreateLabeled(string label, System.Windows.Controls.Control control) =>
        new()
        {
            Margin = new Thickness(0, 3, 0, 3),
            Children =
            {
                new System.Windows.Controls.TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 3) },
                control
            }
        };

    /// <summary>
    /// Smaller wrapped text that uses the same resource brush as the section headers.
    /// </summary>
    private static System.Windows.Controls.TextBlock CreateHint(string text)
    {
        var hint = new System.Windows.Controls.TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 3)
        };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, StringTable.StringAt17());
        return hint;
    }

    private static System.Windows.Controls.Button CreateActionButton(string text, Func<System.Threading.Tasks.Task> run)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = text,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 8, 3)
        };
        // Each click awaits the action; the button stays enabled, so repeated clicks can start the
        // action again while an earlier run is still awaited.
        button.Click += async (_, _) => await run();
        return button;
    }
}
