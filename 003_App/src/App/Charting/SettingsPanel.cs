using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using App.Devices;
using App.Licensing;
using Localization;
using Playback;
using Support;

namespace App.Charting;

/// <summary>
/// The editor of one settings resource of a device. It reads the resource's document through its load callback, shows each
/// field of 001's <see cref="CameraConfig"/> as a row (label and control), checks the edits with the document's own rules and
/// hands the document rendered with them to its save callback. A host (section, copy panel, disk panel) takes its rows and
/// status line; on its own the panel shows them in its frame with a save button. A field whose value needs
/// more than a text (regions, schedule, motion grid, rules, positions: <see cref="CameraConfig.EditorOf"/>) is a button
/// that opens its editor over the channel's still picture.
/// </summary>
internal sealed class SettingsPanel : Border
{
    /// <summary>One field of the document with the control that edits it and the row (label and control) that shows it.</summary>
    internal sealed record FieldRow(ConfigField Field, FrameworkElement Control, Grid Row);

    public const double FrameWidth = 760;
    public static readonly Thickness RowsMargin = new(0, 0, 0, 4);
    const double LabelWidth = 152;
    const double FramePadding = 18;
    /// <summary>The last height of a loaded panel per layout key, so a panel built again under that key keeps it while its first read runs.</summary>
    static readonly Dictionary<string, double> heights = new();

    readonly Func<bool, CancellationToken, Task<ResourceDocument>> load;
    readonly Func<ResourceDocument, CancellationToken, Task> save;
    readonly Func<CancellationToken, Task<string?>>? capabilities;
    readonly List<FieldRow> rows = new();
    readonly HashSet<FrameworkElement> hooked = new();
    readonly WrapPanel rowsPanel = new() { Margin = RowsMargin };
    readonly Button saveButton;
    CameraConfig? config;
    CancellationTokenSource cancellation = new();
    string? layoutKey;
    int readers;
    bool loading;
    bool saving;
    bool applying;

    /// <param name="load">Reads the resource's document; true asks for a fresh read rather than a kept one. A resource the device lacks throws <see cref="NotSupportedException"/>.</param>
    /// <param name="save">Writes the edited document to the device.</param>
    /// <param name="capabilities">Reads the device's capabilities of the resource (choices and ranges); null when there are none.</param>
    public SettingsPanel(string title, string resource, Func<bool, CancellationToken, Task<ResourceDocument>> load,
        Func<ResourceDocument, CancellationToken, Task> save, Func<CancellationToken, Task<string?>>? capabilities)
    {
        Title = title;
        Resource = resource;
        this.load = load;
        this.save = save;
        this.capabilities = capabilities;
        ApplyFrameStyle(this);
        saveButton = new Button { Content = StringTable.StringAt328(), Style = (Style)Application.Current.FindResource(StringTable.et()), IsEnabled = false, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
        saveButton.Click += async (_, _) => await ValidateAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), Children = { saveButton } };
        var header = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        Child = new StackPanel { Children = { header, rowsPanel, StatusLine, buttons } };
        // The first read may use a kept document; the reload buttons ask for a fresh one.
        Loaded += async (_, _) => { if (config == null && !Busy && Supported != false) await LoadAsync(false); };
        SizeChanged += (_, _) => { if (layoutKey != null && config != null) heights[layoutKey] = ActualHeight; };
    }

    public string Title { get; }

    /// <summary>The still pictures of the channel edited, which the picture editors draw on.</summary>
    public required SnapshotCache Still { get; init; }

    public string Resource { get; }

    /// <summary>The key the panel's layout is kept under (camera, transport and resource).</summary>
    public string? LayoutKey
    {
        get => layoutKey;
        init
        {
            layoutKey = value;
            if (value != null && heights.TryGetValue(value, out double height)) MinHeight = height;
        }
    }

    /// <summary>The section or panel that shows the rows; it hears of every read and every change of state.</summary>
    public IScanResultSink? Host { get; set; }

    /// <summary>Every change of the panel's state (read, save, edits), as its host hears of it.</summary>
    public event Action? Changed;

    public IReadOnlyList<FieldRow> Rows => rows;

    public TextBlock StatusLine { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };

    /// <summary>The document as last read; null before the first read and after <see cref="ClearDocument"/>.</summary>
    public CameraConfig? Config => config;

    public bool LoadedDocument => config != null;

    /// <summary>The document with the edits the panel holds (what a copy to other channels writes); null before the first read.</summary>
    public ResourceDocument? Edited => config == null ? null : new(config.Resource, config.Render(PendingValues()));

    /// <summary>Null until a read tells; false when the device lacks the resource.</summary>
    public bool? Supported { get; private set; }

    /// <summary>What the device said when it refused the resource.</summary>
    public string? UnsupportedSentence { get; private set; }

    public bool Reading => loading || readers > 0;

    public bool Busy => Reading || saving;

    public bool Dirty => rows.Any(IsChanged);

    /// <summary>The first complaint of the document's rules about the edited values; null when they pass.</summary>
    public string? Problem { get; private set; }

    /// <summary>Sets the look every settings frame shares.</summary>
    public static void ApplyFrameStyle(Border border)
    {
        border.SetCornerResource(StringTable.hp());
        border.SetResourceReference(BackgroundProperty, StringTable.qc());
        border.SetResourceReference(BorderBrushProperty, StringTable.qD());
        border.BorderThickness = new Thickness(1);
        border.Padding = new Thickness(FramePadding, 12, FramePadding, 14);
        border.Margin = new Thickness(0, 0, 0, 14);
        border.HorizontalAlignment = HorizontalAlignment.Left;
        border.MinWidth = border.MaxWidth = FrameWidth;
    }

    /// <summary>Gives each row half the width inside a frame, so two rows share a line.</summary>
    public static void LayoutRows(Panel panel)
    {
        double width = Math.Floor((FrameWidth - 2 * FramePadding - 2 - RowsMargin.Left - RowsMargin.Right) / 2);
        foreach (Grid row in panel.Children.OfType<Grid>()) row.Width = width;
    }

    /// <summary>Takes a control out of its row's layout, for a host that places it in a cell of its own.</summary>
    public static void ResetFieldStyle(FrameworkElement control)
    {
        Grid.SetColumn(control, 0);
        control.ClearValue(MarginProperty);
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    public Task ReloadAsync() => LoadAsync(true);

    /// <summary>Checks the edits and, when they pass, saves the document with them and reads it again; true when saved (or nothing to save).</summary>
    public async Task<bool> ValidateAsync()
    {
        if (config == null || Busy) return false;
        Problem = FindProblem();
        if (Problem != null)
        {
            StatusLine.Text = Problem;
            Notify();
            return false;
        }
        if (!Dirty) return true;
        saving = true;
        Notify();
        try
        {
            await save(new ResourceDocument(config.Resource, config.Render(PendingValues())), cancellation.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusLine.Text = ex.Message;
            return false;
        }
        finally
        {
            saving = false;
            Notify();
        }
        await LoadAsync(true);
        return true;
    }

    /// <summary>Draws the rows again from the document as read, dropping the edits.</summary>
    public void RefreshContent()
    {
        Problem = null;
        StatusLine.Text = config?.ReadOnlyReason ?? string.Empty;
        BuildRows();
        Host?.OnScanCompleted(this, rows);
        Notify();
    }

    /// <summary>Subscribes to the edits of every field control under the element (once per control).</summary>
    public void HookChangeEvents(FrameworkElement element)
    {
        if (element is TextBox text)
        {
            if (hooked.Add(text)) text.TextChanged += (_, _) => OnFieldChanged();
            return;
        }
        if (element is Selector selector)
        {
            if (hooked.Add(selector)) selector.SelectionChanged += (_, _) => OnFieldChanged();
            return;
        }
        foreach (FrameworkElement child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>()) HookChangeEvents(child);
    }

    /// <summary>Drops the document (its connection is gone); a read still running is cancelled.</summary>
    public void ClearDocument()
    {
        cancellation.Cancel();
        cancellation = new CancellationTokenSource();
        config = null;
        Problem = null;
        StatusLine.Text = string.Empty;
        BuildRows();
        Host?.OnScanCompleted(this, rows);
        Notify();
    }

    /// <summary>Marks the panel as being read by someone else (a copy or a batch) until <see cref="EndReading"/>.</summary>
    public void BeginReading()
    {
        readers++;
        Notify();
    }

    public void EndReading()
    {
        if (readers > 0) readers--;
        Notify();
    }

    async Task LoadAsync(bool force)
    {
        if (loading || saving) return;
        loading = true;
        Notify();
        CancellationToken token = cancellation.Token;
        bool dropped = false;
        try
        {
            ResourceDocument document = await load(force, token);
            string? capabilityText = capabilities == null ? null : await capabilities(token);
            token.ThrowIfCancellationRequested();
            config = new CameraConfig(document.Resource, document.Document, capabilityText);
            Supported = true;
            UnsupportedSentence = null;
            Problem = null;
            StatusLine.Text = config.ReadOnlyReason ?? string.Empty;
        }
        catch (NotSupportedException ex)
        {
            config = null;
            Supported = false;
            UnsupportedSentence = ex.Message;
            StatusLine.Text = ex.Message;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // ClearDocument dropped this read; it has already cleared the rows.
            dropped = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusLine.Text = ex.Message;
        }
        finally
        {
            loading = false;
        }
        if (dropped)
        {
            Notify();
            return;
        }
        BuildRows();
        if (config != null) MinHeight = 0;
        Host?.OnScanCompleted(this, rows);
        Notify();
    }

    void BuildRows()
    {
        foreach (FieldRow row in rows) (row.Row.Parent as Panel)?.Children.Remove(row.Row);
        rows.Clear();
        hooked.Clear();
        foreach (ConfigField field in config?.Fields ?? new List<ConfigField>())
        {
            FieldRow row = BuildRow(field, BuildEditorButton(field));
            rows.Add(row);
            rowsPanel.Children.Add(row.Row);
            HookChangeEvents(row.Row);
        }
        LayoutRows(rowsPanel);
    }

    static FieldRow BuildRow(ConfigField field, Button? editorButton)
    {
        FrameworkElement control = editorButton != null ? editorButton : field.Choices is { Length: > 0 } choices
            ? new ComboBox { ItemsSource = WithValue(choices, field.Value), SelectedItem = field.Value, IsEnabled = field.Writable }
            : new TextBox { Text = field.Value, IsReadOnly = !field.Writable };
        control.Margin = new Thickness(0, 3, 0, 3);
        control.VerticalAlignment = VerticalAlignment.Center;
        var label = new TextBlock { Text = field.Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 10, 3) };
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(LabelWidth) }, new ColumnDefinition() } };
        Grid.SetColumn(control, 1);
        row.Children.Add(label);
        row.Children.Add(control);
        return new FieldRow(field, control, row);
    }

    /// <summary>The choices, with the current value in front when the device reports one outside them.</summary>
    static string[] WithValue(string[] choices, string value) => choices.Contains(value) ? choices : choices.Prepend(value).ToArray();

    static string ValueOf(FrameworkElement control) => control switch
    {
        ComboBox combo => combo.SelectedItem as string ?? string.Empty,
        Button button => (string)button.Tag,
        _ => ((TextBox)control).Text
    };

    /// <summary>The button of a field with an editor of its own, holding the value (in its tag); null for a plain field.</summary>
    Button? BuildEditorButton(ConfigField field)
    {
        if (config!.EditorOf(field) == CameraConfig.FieldEditor.Plain) return null;
        var button = new Button { Content = field.Label, Tag = field.Value, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        button.Click += async (_, _) => await EditAsync(field, button);
        return button;
    }

    /// <summary>Opens the field's editor on the value the button holds; what it confirms becomes the field's pending value.</summary>
    async Task EditAsync(ConfigField field, Button button)
    {
        if (config == null) return;
        string value = (string)button.Tag;
        FrameworkElement editor;
        Func<string> edited;
        switch (config.EditorOf(field))
        {
            case CameraConfig.FieldEditor.Regions:
                var regions = new RegionPicker(value, config.MaskSlots, Still);
                (editor, edited) = (regions, () => regions.Value);
                break;
            case CameraConfig.FieldEditor.Schedule:
                // A schedule of an XML document holds two kinds of recording only (ScheduleCodec.ReadXml).
                var schedule = new ScheduleEditor(value, config.IsXml);
                (editor, edited) = (schedule, () => schedule.Value);
                break;
            case CameraConfig.FieldEditor.MotionGrid:
                var grid = new DetectionZoneEditor(value, Still, field.Label);
                (editor, edited) = (grid, () => grid.Value);
                break;
            case CameraConfig.FieldEditor.Rules:
                var rules = new RuleEditorPanel(value, Still);
                (editor, edited) = (rules, () => rules.Value);
                break;
            default:
                var positions = new PositionPicker(value, Still, !field.Writable);
                (editor, edited) = (positions, () => positions.Value);
                break;
        }
        Window? owner = Window.GetWindow(this);
        var dialog = new EditorDialog(field.Label, editor, () => button.Tag = edited());
        if (await DialogHost.ShowOwnedDialogAsync(dialog, owner) == true) OnFieldChanged();
    }

    bool IsChanged(FieldRow row)
    {
        string value = ValueOf(row.Control);
        return config != null && row.Field.Writable && value != row.Field.Value && !config.ValueMatches(row.Field.Key, value);
    }

    Dictionary<string, string?> PendingValues() => rows.Where(IsChanged).ToDictionary(row => row.Field.Key, row => (string?)ValueOf(row.Control));

    string? FindProblem() => config == null ? null : rows.Where(IsChanged).Select(row => config.ValidateValue(row.Field.Key, ValueOf(row.Control))).FirstOrDefault(message => message != null);

    void OnFieldChanged()
    {
        if (applying || config == null) return;
        UpdateChoices();
        Problem = FindProblem();
        StatusLine.Text = Problem ?? config.ReadOnlyReason ?? string.Empty;
        Notify();
    }

    /// <summary>Choices that hang on another field's pending value (e.g. the zoom steps of a scanning area) follow it.</summary>
    void UpdateChoices()
    {
        Dictionary<string, string?> pending = PendingValues();
        applying = true;
        try
        {
            foreach (FieldRow row in rows)
            {
                if (row.Control is not ComboBox combo || config!.GetChoices(row.Field.Key, pending) is not { Length: > 0 } choices) continue;
                string current = ValueOf(combo);
                string[] items = WithValue(WithValue(choices, row.Field.Value), current);
                if (combo.ItemsSource is IEnumerable<string> shown && shown.SequenceEqual(items)) continue;
                combo.ItemsSource = items;
                combo.SelectedItem = current;
            }
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>The plainest window around a field's editor: its title, the editor, and save and cancel.</summary>
    sealed class EditorDialog : DialogWindow
    {
        public EditorDialog(string title, FrameworkElement editor, Action submit) : base(title)
        {
            contentPanel.Children.Add(editor);
            AddButtons(submit, _ => null);
        }
    }

    void Notify()
    {
        saveButton.IsEnabled = !Busy && config != null && Problem == null && Dirty;
        saveButton.Visibility = Supported == false ? Visibility.Collapsed : Visibility.Visible;
        Changed?.Invoke();
        Host?.OnScanStarted(this);
    }
}
