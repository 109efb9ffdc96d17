/*
 * Groups several settings editors in one bordered frame. Each editor sits in a hidden grid, and
 * the field rows from its scan results are moved into a shared wrap panel, or into the title row
 * for header labels. Rows stay sorted by editor order and then row order, with pinned elements
 * ahead of them. Refresh recomputes button state, the busy indicator, footer visibility and where
 * status lines sit, then raises Changed; it runs after scans, saves, reloads and discards. Save
 * and reload go through the editors in the order they were added, then call the optional extra
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using Localization;

namespace App.Copying;

/// <summary>A bordered section that groups settings editors under one title, with shared save, discard, reload and copy buttons.</summary>
sealed class EditorSection : Border, IScanResultSink
{
    readonly List<string> order;
    /// <summary>
    /// Labels whose fields go into the title row instead of the rows panel; matched exactly against
    /// each row's field label.
    /// </summary>
    readonly HashSet<string> headerLabels;
    readonly List<SettingsPanel> editors = new();
    readonly WrapPanel rowsPanel = new() { Margin = SettingsPanel.RowsMargin };
    readonly StackPanel plainElements = new();
    readonly StackPanel statusLines = new();
    readonly StackPanel header = new() { Orientation = Orientation.Horizontal };
    readonly BusyIndicator busyIndicator = new();
    readonly StackPanel headerRows = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    readonly Grid editorHost = new() { Visibility = Visibility.Collapsed };    // hidden host for the editors themselves and the parked status lines
    readonly TextBlock coveredText = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 3, 0, 0) };
    readonly StackPanel parkedStatusLines = new();  // status lines of unsupported editors that another editor covers
    readonly Dictionary<SettingsPanel, List<FrameworkElement>> rowsByEditor = new();  // the rows each editor contributed, pulled out again when it reports new rows
    readonly Button discardButton = new() { Content = StringTable.GL(), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
    readonly Button copyButton = new() { Content = StringTable.qd(), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
    readonly Button reloadButton = new() { Content = StringTable.Gl(), Margin = new Thickness(8, 0, 0, 0) };
    readonly Button saveButton;
    readonly StackPanel buttonsPanel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    readonly StackPanel footer = new();
    bool saving;
    /// <summary>
    /// The requested copy state; the button shows only when Copy is set, this is true and not every
    /// editor is unsupported.
    /// </summary>
    bool canCopy;
    /// <summary>
    /// Maps an editor resource to the label of a field that covers it; an empty map turns
    /// status-line routing off.
    /// </summary>
    IReadOnlyDictionary<string, string> coveredBy = new Dictionary<string, string>();
    readonly HashSet<FrameworkElement> pinnedElements = new();

    public Func<bool>? ExtraDirty { get; set; }
    public Func<Task<bool>>? ExtraSave { get; set; }
    public Action? ExtraDiscard { get; set; }
    public Func<Task>? ExtraReload { get; set; }
    public Action<EditorSection>? Copy { get; set; }
    /// <summary>
    /// Refresh assigns this again, so a later change to Copy or to editor support still updates the
    /// button.
    /// </summary>
    public bool CanCopy { get => canCopy; set { canCopy = value; copyButton.Visibility = Copy != null && value && !AllUnsupported ? Visibility.Visible : Visibility.Collapsed; } }
    public IReadOnlyList<SettingsPanel> Editors => editors;
    public IReadOnlyDictionary<string, string> CoveredBy { get => coveredBy; set => coveredBy = value; }
    public string Title => title;
    readonly string title;
    Action? changed;
    public event Action? Changed { add => changed += value; remove => changed -= value; }

    /// <summary>
    /// A null order or headerLabels gives an empty collection. Children stack top to bottom: title
    /// row, plain elements, rows, covered text, status lines, footer, then the collapsed editor
    /// host.
    /// </summary>
    public EditorSection(string title, IEnumerable<string>? order = null, IEnumerable<string>? headerLabels = null)
    {
        this.title = title;
        this.order = order?.ToList() ?? new();
        this.headerLabels = headerLabels?.ToHashSet() ?? new();
        SettingsPanel.ApplyFrameStyle(this);
        header.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        header.Children.Add(busyIndicator);
        var topRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(headerRows, Dock.Right);
        topRow.Children.Add(headerRows);
        topRow.Children.Add(header);
        // Starts disabled; only Refresh enables it, once something is dirty and no editor is busy
        // or has a problem.
        saveButton = new Button { Content = StringTable.StringAt328(), Style = (Style)Application.Current.FindResource(StringTable.et()), IsEnabled = false, MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
        saveButton.Click += OnSaveClick;
        reloadButton.Click += OnReloadClick;
        discardButton.Click += OnDiscardClick;
        copyButton.Click += OnCopyClick;
        buttonsPanel.Children.Add(discardButton);
        buttonsPanel.Children.Add(copyButton);
        buttonsPanel.Children.Add(reloadButton);
        buttonsPanel.Children.Add(saveButton);
        var bottomRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(buttonsPanel, Dock.Right);
        bottomRow.Children.Add(buttonsPanel);
        footer.Children.Add(bottomRow);
        Child = new StackPanel { Children = { topRow, plainElements, rowsPanel, coveredText, statusLines, footer, editorHost } };
    }

    public void AddEditor(SettingsPanel editor)
    {
        // The parked-lines panel joins the hidden host on the first call only, so it is never
        // added twice.
        if (parkedStatusLines.Parent == null) editorHost.Children.Add(parkedStatusLines);
        editors.Add(editor);
        editorHost.Children.Add(editor);
        // Lets the editor report its scans back to this section.
        editor.Host = this;
        (editor.StatusLine.Parent as Panel)?.Children.Remove(editor.StatusLine);
        statusLines.Children.Add(editor.StatusLine);
        // Rows scanned before the editor was added are placed now; otherwise they would wait for
        // the next scan.
        if (editor.Rows.Count > 0) OnScanCompleted(editor, editor.Rows);
    }

    public void AddPlainElement(UIElement element) => plainElements.Children.Add(element);

    /// <summary>Puts an element in front of all editor rows; it stays there when the rows are reordered.</summary>
    public void AddTopElement(FrameworkElement element)
    {
        // Being in this set makes ReorderRows sort the element ahead of every editor row.
        pinnedElements.Add(element);
        rowsPanel.Children.Insert(0, element);
        ReorderRows();
        SettingsPanel.LayoutRows(rowsPanel);
    }

    public void AddSideElement(FrameworkElement element)
    {
        element.Margin = new Thickness(18, 0, 0, 0);
        element.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(element);
    }

    public void OnScanCompleted(SettingsPanel editor, IReadOnlyList<SettingsPanel.FieldRow> rows)
    {
        // Rows from this editor's previous scan come out of both panels, so a rescan replaces them
        // instead of adding copies.
        if (rowsByEditor.Remove(editor, out var pulled))
            foreach (var row in pulled) { rowsPanel.Children.Remove(row); headerRows.Children.Remove(row); }
        var added = new List<FrameworkElement>();
        foreach (var fieldRow in rows)
        {
            // Detaches the row from wherever it was, such as the editor's own layout, before
            // placing it here.
            if (fieldRow.Row.Parent is Panel parent) parent.Children.Remove(fieldRow.Row);
            editor.HookChangeEvents(fieldRow.Row);
            // Fields named as header labels go into the title row; everything else into the rows panel.
            if (headerLabels.Contains(fieldRow.Field.Label))
            {
                fieldRow.Row.Margin = new Thickness(18, 0, 0, 0);
                headerRows.Children.Add(fieldRow.Row);
            }
            else rowsPanel.Children.Add(fieldRow.Row);
            added.Add(fieldRow.Row);
        }
        // Kept so the next scan of this editor can pull these rows out again.
        rowsByEditor[editor] = added;
        ReorderRows();
        SettingsPanel.LayoutRows(rowsPanel);
        Refresh();
    }

    /// <summary>Sorts the rows panel so that rows follow the order of their editors and their order within each editor.</summary>
    void ReorderRows()
    {
        // All element children get sorted, so pinned elements of any type are kept when the panel
        // is rebuilt below.
        var current = rowsPanel.Children.OfType<FrameworkElement>().ToList();
        var indexByRow = new Dictionary<FrameworkElement, int>();
        for (int editorIndex = 0; editorIndex < editors.Count; editorIndex++)
            if (rowsByEditor.TryGetValue(editors[editorIndex], out var rows))
                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                    indexByRow[rows[rowIndex]] = editorIndex * 1000 + rowIndex;
        var ordered = current
            .Select((grid, position) => (grid, pinnedElements.Contains(grid) ? position - current.Count : indexByRow.TryGetValue(grid, out var index) ? index : int.MaxValue))
            .OrderBy(pair => pair.Item2)
            .Select(pair => pair.grid)
            .ToList();
        // Skips clearing and rebuilding the panel when the order is already right.
        if (ordered.SequenceEqual(current)) return;
        rowsPanel.Children.Clear();
        foreach (var grid in ordered) rowsPanel.Children.Add(grid);
    }

    /// <summary>
    /// False when there are no editors; an editor whose Supported is null does not count as
    /// unsupported.
    /// </summary>
    bool AllUnsupported => editors.Count > 0 && editors.All(editor => editor.Supported == false);

    public bool Dirty => editors.Any(editor => editor.Dirty) || (ExtraDirty?.Invoke() ?? false);
    void IScanResultSink.OnScanStarted(SettingsPanel editor) => Refresh();
    public void Refresh()
    {
        // While saving, the section counts as clean, so discard hides and save stays disabled
        // until the save finishes.
        bool dirty = !saving && Dirty;
        discardButton.Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
        saveButton.IsEnabled = dirty && !editors.Any(editor => editor.Busy || editor.Problem != null);
        busyIndicator.Reading = editors.Any(editor => editor.Reading);
        // Once extra editors are set, the footer stays visible even when no editor is supported.
        bool hideFooter = AllUnsupported && ExtraDirty == null;   // extra editors keep the section useful even when no editor is supported
        footer.Visibility = hideFooter ? Visibility.Collapsed : Visibility.Visible;
        // Assigning the stored value again reapplies the copy button's visibility rule.
        CanCopy = canCopy;
        RouteStatusLines();
        SettingsPanel.LayoutRows(rowsPanel);
        changed?.Invoke();
    }

    /// <summary>Parks the status line of an unsupported editor whose resource is covered by a field of another editor; all other status lines stay visible in editor order.</summary>
    void RouteStatusLines()
    {
        // With no coverage map, status lines stay where AddEditor put them.
        if (CoveredBy.Count == 0) return;
        int visibleIndex = 0;
        foreach (var editor in editors)
        {
            // A line is parked only when its editor is unsupported and another editor actually
            // shows a row with the covering label.
            if (editor.Supported == false && CoveredBy.TryGetValue(editor.Resource, out var coveringLabel) && editors.Any(other => other != editor && other.Rows.Any(r => r.Field.Label == coveringLabel)))
            {
                var parked = editor.StatusLine;
                if (parked.Parent != parkedStatusLines) { (parked.Parent as Panel)?.Children.Remove(parked); parkedStatusLines.Children.Add(parked); }
                continue;
            }
            var line = editor.StatusLine;
            // visibleIndex counts the lines kept visible so far, so a returning line goes back to
            // its editor's place; Math.Min keeps the index within range.
            if (line.Parent != statusLines) { (line.Parent as Panel)?.Children.Remove(line); statusLines.Children.Insert(Math.Min(visibleIndex, statusLines.Children.Count), line); }
            visibleIndex++;
        }
    }

    public IDisposable BeginBusy() => busyIndicator.Begin();
    public async Task<bool> SaveAsync()
    {
        // A second call during a save returns false at once.
        if (saving) return false;
        // When any editor has a problem, only the first such editor is validated and its result
        // returned, without saving the rest.
        if (editors.FirstOrDefault(editor => editor.Problem != null) is { } failing) return await failing.ValidateAsync();
        saving = true;
        Refresh();
        try
        {
            bool ok = true;
            // ToArray takes the dirty set before any await, since validation may change it. With
            // &=, every dirty editor still runs after one fails.
            foreach (var editor in editors.Where(editor => editor.Dirty).ToArray()) ok &= await editor.ValidateAsync();
            // Extra content is saved only when ExtraDirty reports true and a save delegate exists.
            if (ExtraDirty?.Invoke() == true && ExtraSave != null) ok &= await ExtraSave();
            return ok;
        }
        finally
        {
            // Runs even if a validation throws, so the flag never stays set and Refresh restores
            // the buttons.
            saving = false;
            Refresh();
        }
    }

    public async Task ReloadAsync()
    {
        // Marks the reload button as active until the method ends and the handle is disposed.
        using var activity = CaltaRio.App.ButtonActivity.Begin(reloadButton, true);
        // Editors reload one after another, in order, before the extra reload runs.
        foreach (var editor in editors) await editor.ReloadAsync();
        if (ExtraReload != null) await ExtraReload();
        Refresh();
    }

    async void OnSaveClick(object? sender, RoutedEventArgs e) => await SaveAsync();
    async void OnReloadClick(object? sender, RoutedEventArgs e) => await ReloadAsync();
    /// <summary>
    /// Every editor reloads its content, not only the dirty ones, and then the extra discard runs.
    /// </summary>
    void OnDiscardClick(object? sender, RoutedEventArgs e) { foreach (var editor in editors) editor.RefreshContent(); ExtraDiscard?.Invoke(); Refresh(); }
    void OnCopyClick(object? sender, RoutedEventArgs e) => Copy?.Invoke(this);
}
