/*
 * Builds and updates the main window's device health view and the device list's context menus.
 * BuildLayout creates three parts: a header with a status line and a gated action button, a wrap
 * panel of clickable count cards, and a read-only problem grid bound to recordingItems. There is
 * one overall card plus one card per HealthProblem value. RefreshSummary rebuilds health rows from
 * managedNodes and the cached device statuses, syncs the grid's collection, and recolours and
 * re-emphasises each card. When the set of devices matching the active problem changes, it also
 * reapplies the camera filter. ApplyHealthFilter stores the chosen problem, filters the grid view,
 * then calls RefreshSummary, so card emphasis follows the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using CaltaRio.Core;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Support;
using Localization;
using D;
using d;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView {
    /// <summary>
    /// Builds a new menu on every call and opens it below the sender, which must be a UIElement or
    /// the cast throws. The local helper leaves the icon unset when it is null or empty, so the
    /// first and last entries have none.
    /// </summary>
    private void ShowDeviceContextMenu(object sender, RoutedEventArgs e) {
        var menu = new ContextMenu();
        void Add(string header, RoutedEventHandler handler, string? icon) {
            var menuItem = new MenuItem { Header = header };
            if (!string.IsNullOrEmpty(icon)) menuItem.Icon = new TextBlock { Text = icon };
            menuItem.Click += handler;
            menu.Items.Add(menuItem);
        }
        Add(StringTable.aTw(), HandleScanCommandAsync, null);
        menu.Items.Add(new Separator());
        Add(StringTable.aip(), OnReconnectClickAsync, StringTable.aTX());
        Add(StringTable.Sw(), OnEditClickAsync, StringTable.aTX());
        Add(StringTable.Rh(), OnRestartClickAsync, StringTable.ame());
        Add(StringTable.adq(), HandleShowDetailsAsync, StringTable.ame());
        menu.Items.Add(new Separator());
        Add(StringTable.aTx(), HandleOpenFolderAsync, null);
        menu.PlacementTarget = (UIElement)sender;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Selects and scrolls only when the generator already has a container for the item. For an
    /// item with no realized container, ContainerFromItem yields null and nothing happens.
    /// </summary>
    private void SelectAndScrollToItem(DeviceTreeItem item) {
        if (cameraTreeView.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem container) {
            container.IsSelected = true;
            container.BringIntoView();
        }
    }
    /// <summary>
    /// Callers treat null as "stop". An empty tick list shows an info status instead of returning
    /// an empty list.
    /// </summary>
    private IReadOnlyList<CameraConfig>? GetProblemItemsOrWarn() {
        var ticked = GetTickedCameras();
        if (ticked.Count == 0) {
            ShowInfoStatus(StringTable.aTY());
            return null;
        }
        return ticked;
    }
    /// <summary>
    /// Tone comes from the success count. For example, 3 of 3 gives Success, 0 of 3 gives Error,
    /// and 2 of 3 gives Info. A single result goes to the status line only and leaves the detail
    /// panel alone. An empty list changes nothing, not even the command states.
    /// </summary>
    private void ShowScanResults(string title, IReadOnlyList<(string Name, bool Ok, string Message)> results) {
        if (results.Count == 0) return;
        int succeeded = results.Count(r => r.Ok);
        StatusTone tone = succeeded == results.Count ? StatusTone.Success : succeeded == 0 ? StatusTone.Error : StatusTone.Info;
        if (results.Count == 1) {
            ShowStatusLine($"{title}{StringTable.StringAt11()}{results[0].Name}{StringTable.StringAt297()}{results[0].Message}", tone);
            RefreshCommandStates();
            return;
        }
        ShowStatusLine($"{title}{StringTable.StringAt297()}{succeeded}{StringTable.StringAt283()}{results.Count}{StringTable.aTy()}", tone);
        detailTitleText.Text = $"{title}{StringTable.StringAt11()}{succeeded}{StringTable.StringAt283()}{results.Count}{StringTable.aTZ()}";
        detailItemsControl.ItemsSource = results
            .Select(r => new TextBlock { Text = $"{r.Name}{StringTable.StringAt297()}{r.Message}", TextWrapping = TextWrapping.Wrap })
            .ToArray();
        detailSurfaceBorder.Visibility = Visibility.Visible;
        RefreshCommandStates();
    }
    private void HideResultsPanel(object sender, RoutedEventArgs e) {
        detailSurfaceBorder.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Selects the item under the pointer first, so the menu acts on the clicked item rather than a
    /// stale selection. With no selection, marking the event handled suppresses the menu.
    /// </summary>
    private void OnTreeContextMenuOpening(object sender, ContextMenuEventArgs e) {
        var container = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (container != null) {
            if (container.DataContext is DeviceTreeItem clicked) {
                DeviceList.SelectedItem = clicked;
                container.Focus();
            }
        }
        var selected = DeviceList.SelectedItem as DeviceTreeItem;
        if (selected == null) {
            e.Handled = true;
            return;
        }
        DeviceList.ContextMenu = BuildItemContextMenu(selected);
    }
    /// <summary>
    /// Each entry's enabled state is computed at build time, which is why the menu is rebuilt on
    /// every opening.
    /// </summary>
    private ContextMenu BuildItemContextMenu(DeviceTreeItem item) {
        var menu = new ContextMenu();
        var handlers = new DeviceMenuHandlers { Menu = menu, Device = item, Window = this };
        void AddMenuItem(string header, RoutedEventHandler handler, bool enabled, string? icon) {
            var menuItem = new MenuItem { Header = header, IsEnabled = enabled };
            if (!string.IsNullOrEmpty(icon)) menuItem.Icon = new TextBlock { Text = icon };
            menuItem.Click += handler;
            menu.Items.Add(menuItem);
        }
        AddMenuItem(StringTable.aTz(), OnCommandClicked2, true, StringTable.atA());
        AddMenuItem(StringTable.ata(), HandleDeleteCommandAsync, true, StringTable.StringAt2());
        menu.Items.Add(new Separator());
        // The index of this device's camera drives the move entries. With 3 cameras, index 0
        // disables Move up, and index 2 disables Move down. A camera that is not found gives -1,
        // which disables both.
        var index = cameras.ToList().FindIndex(handlers.MatchesDeviceCamera);
        AddMenuItem(StringTable.atB(), handlers.OnMoveUpClick, index > 0, StringTable.StringAt2());
        AddMenuItem(StringTable.atb(), handlers.OnMoveDownClick, index >= 0 && index < cameras.Count - 1, StringTable.StringAt2());
        menu.Items.Add(new Separator());
        AddMenuItem(StringTable.atC(), OnCloseCamerasClicked, true, StringTable.atc());
        // This entry is disabled for channel items.
        AddMenuItem(StringTable.aud(), SetAsDefaultRecorder_Click, !item.IsChannel, StringTable.StringAt2());
        return menu;
    }
    /// <summary>
    /// Handled is set before any check, so the right-click stops routing even for ignored senders.
    /// Channel items and senders without a DeviceTreeItem context get no menu.
    /// </summary>
    private void OnChannelRightClick(object sender, RoutedEventArgs e) {
        e.Handled = true;
        var element = sender as FrameworkElement;
        DeviceTreeItem? item;
        if ((item = element?.DataContext as DeviceTreeItem) == null || item.IsChannel) {
            return;
        }
        DeviceList.SelectedItem = item;
        // The built menu is also assigned as the list's ContextMenu, the same slot
        // OnTreeContextMenuOpening fills.
        var menu = DeviceList.ContextMenu = BuildItemContextMenu(item);
        menu.PlacementTarget = element;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }
    /// <summary>
    /// Swaps the item with the neighbour delta positions away in managedNodes. For example, an item
    /// at 0 with delta -1 gives swapIndex -1 and returns unchanged. A positive delta tells
    /// TryMoveCameraNode that the move is downward. Failures are shown to the user, not rethrown,
    /// and the item is reselected only on success.
    /// </summary>
    private void MoveItem(DeviceTreeItem item, int delta) {
        var childIndex = managedNodes.IndexOf(item);
        var swapIndex = childIndex + delta;
        if (childIndex < 0 || swapIndex < 0 || swapIndex >= managedNodes.Count) {
            return;
        }
        try {
            TryMoveCameraNode(item, managedNodes[swapIndex], delta > 0);
            DeviceList.SelectedItem = item;
        } catch (Exception ex) {
            ShowError(ex);
        }
    }
    private void BuildLayout() {
        // RefreshSummary treats a null healthMonitor as an empty status map, so statuses load only
        // once this store exists.
        healthMonitor = new DataRootStore(App.DataRoot);
        statusText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        var csLabel = new TextBlock { Text = StringTable.atD(), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        csLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        AccessGuard.ApplyGate(actionButton, StringTable.aKu());
        AccessGuard.Changed += QueueFocusRefresh;
        actionButton.Click += OnSearchCommandAsync;
        var healthBar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var csHeader = new StackPanel { Orientation = Orientation.Horizontal, Children = { statusText, actionButton } };
        actionButton.Margin = new Thickness(10, 0, 0, 0);
        // The header is docked right and added before the label. The DockPanel's last child fills
        // the remaining width, which gives that space to the label.
        DockPanel.SetDock(csHeader, Dock.Right);
        healthBar.Children.Add(csHeader);
        healthBar.Children.Add(csLabel);
        PanelLayout.TightenChildren(healthBar);
        var byScope = new WrapPanel { Margin = new Thickness(-2, 0, 0, 12) };
        // The overall card has a null filter; each enum value then gets its own card carrying that
        // value as its filter.
        highlightedIndicator = CreateHealthCard(byScope, StringTable.aGr(), null);
        foreach (HealthProblem p in Enum.GetValues<HealthProblem>()) healthProblemIndicators[p] = CreateHealthCard(byScope, HealthSummaryCalculator.GetCaption(p), p);
        columnsGrid = new DataGrid {
            AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false,
            ItemsSource = recordingItems
        };
        DataGridHelper.ApplyDataGridStyles(columnsGrid, null, false, true);
        AddTextColumn(StringTable.StringAt257(), StringTable.StringAt274(), DataGridLength.Auto);
        AddTextColumn(StringTable.atd(), StringTable.StringAt213(), DataGridLength.Auto);
        AddTextColumn(StringTable.oq(), StringTable.oR(), DataGridLength.Auto);
        AddTextColumn(StringTable.IQ(), StringTable.StringAt214(), new DataGridLength(1, DataGridLengthUnitType.Star));
        // The style is based on the theme's TextBlock style and adds an ellipsis. Columns[^1] is
        // the star-width column added just above, so this must run before any other column is
        // appended.
        var solvedStyle = new Style(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
        solvedStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        ((DataGridBoundColumn)columnsGrid.Columns[^1]).ElementStyle = solvedStyle;
        DataGridHelper.AttachRowActions<ProblemDetail>(columnsGrid, StringTable.atE(), FocusProblemDeviceAsync, null, null, null, null);
        // Each problem row carries its fixes: restart the device, check it again.
        columnsGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = CreateRowTemplate(4, 2) });
        // The grid's wrapper from CreateEmptyStateGrid, not the bare grid, is placed in VideoHost.
        var solvedButtons = DataGridHelper.CreateEmptyStateGrid(columnsGrid, StringTable.ate());

        VideoHost.Content = new StackPanel { Children = { healthBar, byScope, solvedButtons } };
        healthPollTimer.Tick += OnPollTick;
        VideoHost.IsVisibleChanged += OnVisibilityChanged;
    }
    /// <summary>
    /// Returns the value text and border so RefreshSummary can update the count and emphasis later.
    /// The panel receives the button that wraps the card. Its click handler captures the card's
    /// problem, which is null for the overall card. The value shows StringTable.dT() until the
    /// first refresh.
    /// </summary>
    private (TextBlock Text, Border Card) CreateHealthCard(Panel panel, string caption, HealthProblem? problem) {
        var valueText = new TextBlock { Text = StringTable.dT(), FontSize = 26, FontWeight = FontWeights.Bold };
        var captionText = new TextBlock {
            Text = caption, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        var card = new Border {
            BorderThickness = new Thickness(1), Padding = new Thickness(14, 8, 14, 8),
            Width = 142, MinHeight = 76,
            Child = new StackPanel { Children = { valueText, captionText } }
        };
        card.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
        CornerRadiusThemes.SetCornerResource(card, StringTable.hp());

        var hit = ButtonTemplates.CreateButton(card, caption, StringTable.hp(), new Thickness(2, 0, 12, 10));
        hit.VerticalAlignment = VerticalAlignment.Top;
        hit.Click += new HealthCardBuilder { Window = this, ProblemFilter = problem }.OnProblemFilterClick;
        panel.Children.Add(hit);
        return (valueText, card);
    }
    private void ApplyHealthFilter(HealthProblem? problem) {
        selectedHealthProblem = problem;
        // A null problem clears the filter and shows every row. Otherwise only ProblemDetail rows
        // whose PrimaryProblem matches stay visible. Before BuildLayout has run, only the stored
        // problem is set.
        if (columnsGrid != null) CollectionViewSource.GetDefaultView(columnsGrid.ItemsSource).Filter
            = problem is not { } p ? null : o => o is ProblemDetail x && x.PrimaryProblem == p;
        RefreshSummary();
    }
    private void RefreshSummary() {
        if (columnsGrid == null) return;
        // Statuses load once and are cached; later refreshes reuse them until deviceStatusById is
        // reset to null.
        deviceStatusById ??= healthMonitor?.Load() ?? new Dictionary<Guid, DeviceStatus>();
        var rows = managedNodes.Select(node => node.Camera)
            .Select(new DeviceHealthMapper { Window = this }.CreateHealthRow).ToArray();
        var built = HealthSummaryCalculator.FindProblems(rows, deviceStatusById);
        // Updates recordingItems in place, keyed by DeviceId, instead of replacing ItemsSource.
        // This keeps the default view and its problem filter.
        DataGridHelper.SyncCollection<ProblemDetail>(recordingItems, built, detail => detail.DeviceId, false);

        int total = managedNodes.Count;
        // Counts nodes whose camera id has a stored status. The StringAt277 colour needs all nodes
        // registered and at least one node, so 0 of 0 uses En.
        int registered = managedNodes.Count(node => deviceStatusById.ContainsKey(node.Camera.Id));
        if (highlightedIndicator is { } overall) {
            var (overallText, overallCard) = overall;
            overallText.Text = $"{registered}{StringTable.StringAt283()}{total}";

            overallText.SetResourceReference(TextBlock.ForegroundProperty,
                registered == total && registered > 0 ? StringTable.StringAt277() : StringTable.En());
            SetBorderEmphasis(overallCard, selectedHealthProblem is null);
        }
        foreach (var (p, (text, card)) in healthProblemIndicators) {
            var n = HealthSummaryCalculator.CountProblem(built, p);
            text.Text = n.ToString(NumberFormatHolder.Provider);
            // A zero count gets the neutral resource, Stale and NoUpload get Ll, and every other
            // problem gets StringAt278.
            text.SetResourceReference(TextBlock.ForegroundProperty,
                n == 0 ? StringTable.StringAt17() : p is HealthProblem.Stale or HealthProblem.NoUpload ? StringTable.Ll() : StringTable.StringAt278());
            SetBorderEmphasis(card, selectedHealthProblem == p);
        }
        // Takes the latest LastUtc among statuses of devices still present in rows. Max over
        // nullable DateTime skips nulls and returns null for an empty set, which shows StringAt2.
        // The text is not touched while isSelectionLocked is set.
        var tooOld = deviceStatusById.Values.Where(status => rows.Any(row => row.Id == status.DeviceId))
            .Select<DeviceStatus, DateTime?>(status => status.LastUtc).Max();
        if (!isSelectionLocked) statusText.Text = tooOld is { } t ? StringTable.atF() + t.ToString(StringTable.StringAt15()) : StringTable.StringAt2();

        // shown is null when unfiltered. Otherwise it holds the ids whose primary problem matches
        // the filter. ApplyCameraFilter runs only when null-ness flips or the sets differ, so a
        // refresh with the same filter and the same ids skips refiltering.
        var shown = selectedHealthProblem is { } f ? built.Where(detail => detail.PrimaryProblem == f).Select(detail => detail.DeviceId).ToHashSet() : null;
        if ((shown == null) != (expandedDeviceIds == null) || shown != null && !shown.SetEquals(expandedDeviceIds!)) {
            expandedDeviceIds = shown;
            ApplyCameraFilter();
        }
    }
    /// <summary>
    /// Each side's border plus padding stays equal between the two states, for example left 1+14
    /// versus 2+13. This lets emphasis thicken the border without shifting the card's content.
    /// </summary>
    private static void SetBorderEmphasis(Border border, bool emphasized) {
        border.BorderThickness = new Thickness(emphasized ? 2 : 1);
        border.Padding = new Thickness(emphasized ? 13 : 14, emphasized ? 7 : 8, emphasized ? 13 : 14, emphasized ? 9 : 10);
        border.SetResourceReference(Border.BorderBrushProperty, emphasized ? StringTable.oo() : StringTable.StringAt330());
    }
}
