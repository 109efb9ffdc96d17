using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using App.Charting;
using D;
using Localization;
using Support;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    private UIElement BuildCameraListPage()
    {
        CameraActions actions = new();
        actions.Owner = this;
        StackPanel page = CreateSectionPanel(StringTable.FO(), headerLayout);
        page.Children.Add(headerText);
        addButton = CreateActionButton(StringTable.hq(), true, this);
        addButton.Margin = new Thickness(0, 0, 8, 0);
        // Starts collapsed; RefreshCameraRows decides its visibility from the transport and the
        // stored flag.
        addButton.Visibility = Visibility.Collapsed;
        addButton.Click += actions.OnConnectClick;
        editButton = CreateActionButton(StringTable.hR(), false, this);
        editButton.Margin = new Thickness(0, 0, 8, 0);
        editButton.Click += actions.OnDisconnectClick;
        clearButton = CreateActionButton(StringTable.StringAt324(), false, this);
        clearButton.Margin = new Thickness(0);
        clearButton.MinWidth = 90.0;
        // Starts disabled; UpdateClearButton enables it once at least one row is ticked.
        clearButton.IsEnabled = false;
        clearButton.Click += actions.OnRefreshClick;
        Button reconnectButton = CreateActionButton(StringTable.hr(), false, this);
        reconnectButton.Margin = new Thickness(0, 0, 8, 0);
        reconnectButton.Click += actions.OnReconnectClick;
        Button testButton = CreateActionButton(StringTable.hS(), false, this);
        testButton.Margin = new Thickness(0);
        testButton.Click += actions.OnTestClick;
        Button startButton = CreateActionButton(StringTable.hs(), false, this);
        startButton.Margin = new Thickness(0, 0, 8, 0);
        startButton.Click += actions.OnStartClick;
        Button stopButton = CreateActionButton(StringTable.StringAt329(), false, this);
        stopButton.Margin = new Thickness(8, 0, 0, 0);
        stopButton.Click += actions.OnStopClick;
        Button saveButton = CreateActionButton(StringTable.ed(), false, this);
        saveButton.Margin = new Thickness(8, 0, 0, 0);
        saveButton.Click += actions.OnSaveClick;
        StackPanel toolbar = new()
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                new WrapPanel
                {
                    Children =
                    {
                        addButton,
                        editButton,
                        clearButton,
                        saveButton
                    }
                },
                new WrapPanel
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        startButton,
                        reconnectButton,
                        testButton,
                        stopButton
                    }
                }
            }
        };
        DataGridHelper.ApplyDataGridStyles(channelGrid, null, false, true);
        channelGrid.ItemsSource = rows;
        FrameworkElementFactory checkFactory = new(typeof(CheckBox));
        checkFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(StringTable.StringAt211())
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        checkFactory.SetBinding(UIElement.IsEnabledProperty, new Binding(StringTable.GG()));
        checkFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        checkFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        DataGridHelper.ResetFactoryLayout(checkFactory);
        channelGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = StringTable.StringAt2(),
            CellTemplate = new DataTemplate
            {
                VisualTree = checkFactory
            },
            Width = 34.0
        });
        actions.CellStyle = new Style(typeof(TextBlock), (Style)FindResource(typeof(TextBlock)));
        actions.CellStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(5, 1, 5, 1)));
        actions.CellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        Style boldStyle = new(typeof(TextBlock), actions.CellStyle);
        boldStyle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
        Style stateStyle = new(typeof(TextBlock), actions.CellStyle);
        // Two triggers on the same bound flag pick the foreground for true and false. A null value
        // matches neither, so the base style's colour applies.
        DataTrigger onTrigger = new()
        {
            Binding = new Binding(StringTable.hT()),
            Value = true
        };
        onTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.StringAt275())));
        DataTrigger offTrigger = new()
        {
            Binding = new Binding(StringTable.hT()),
            Value = false
        };
        offTrigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.StringAt278())));
        stateStyle.Triggers.Add(onTrigger);
        stateStyle.Triggers.Add(offTrigger);
        stateStyle.Triggers.Add(CaltaRio.App.TextOnRed.Trigger());
        actions.AddTextColumn(StringTable.StringAt19(), StringTable.StringAt20(), 46.0, boldStyle);
        actions.AddTextColumn(StringTable.Gg(), StringTable.StringAt213(), 110.0, null);
        actions.AddTextColumn(StringTable.ht(), StringTable.StringAt224(), 116.0, null);
        actions.AddTextColumn(StringTable.hU(), StringTable.hu(), 76.0, null);
        actions.AddTextColumn(StringTable.eR(), StringTable.hV(), 60.0, null);
        actions.AddTextColumn(StringTable.hv(), StringTable.hW(), 50.0, null);
        actions.AddTextColumn(StringTable.StringAt172(), StringTable.StringAt222(), 100.0, stateStyle);
        actions.AddTextColumn(StringTable.hw(), StringTable.StringAt227(), new DataGridLength(1, DataGridLengthUnitType.Star), null);
        Style headerStyle = new(typeof(DataGridColumnHeader), channelGrid.ColumnHeaderStyle);
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 2, 5, 2)));
        channelGrid.ColumnHeaderStyle = headerStyle;
        // Adds row action columns that call back through the actions object. The delegates decide
        // per row whether a camera is present and which action applies.
        DataGridHelper.A<CameraRow2>(channelGrid, StringTable.hX(), actions.ConnectCamera, StringTable.hx(),
            DelegateCache.Instance.HasCamera, actions.DisconnectCamera, null);
        DataGridHelper.A<CameraRow2>(channelGrid, StringTable.hY(), actions.RefreshCamera,
            DelegateCache.Instance.GetCameraLabel, DelegateCache.Instance.HasCameraAlt, actions.ReconnectCamera);
        emptyLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
        StackPanel gridPanel = new()
        {
            Children =
            {
                channelGrid,
                emptyLabel
            }
        };
        BindingHelper.A(gridPanel, BuildResourceKey(StringTable.hy()));
        gridHost = gridPanel;
        // Loaded and IsVisibleChanged trigger a refresh, which keeps sizing correct when the page
        // first appears or becomes visible again.
        channelGrid.Loaded += actions.OnLoadedRefresh;
        channelGrid.IsVisibleChanged += actions.OnPropertyChanged;
        Border frame = new()
        {
            Child = new StackPanel
            {
                Children =
                {
                    toolbar,
                    extraPanel,
                    gridPanel
                }
            }
        };
        SettingsPanel.ApplyFrameStyle(frame);
        frame.Margin = new Thickness(0);
        sectionsPanel.Children.Add(frame);
        foreach (Border border in BuildPages())
        {
            sectionsPanel.Children.Add(border);
        }

        page.Children.Add(sectionsPanel);
        // The sections panel becomes visible only when the stored flag is true; a missing value
        // counts as false.
        if (BindingHelper.a<bool?>(BuildResourceKey(StringTable.hZ())).GetValueOrDefault())
        {
            sectionsPanel.Visibility = Visibility.Visible;
        }

        DeviceAuth.CameraProfile? profile = BindingHelper.a<DeviceAuth.CameraProfile>(BuildResourceKey(StringTable.GJ()));
        // A stored access profile is applied only when one exists; otherwise currentAccess keeps
        // its current value.
        if (profile != null)
        {
            currentAccess = profile;
            ApplyAccessState();
        }

        BindingHelper.A(headerText, BuildResourceKey(StringTable.hz()));
        // Rows are filled only after all columns, styles and handlers are in place, so the first
        // population already uses them.
        RefreshCameraRows();
        return page;
    }

    private void FitGridHeight()
    {
        if (!channelGrid.IsVisible)
        {
            return;
        }

        if (scrollHost == null)
        {
            DependencyObject? node;
            // Walks up the visual tree to the first ScrollViewer whose content is a StackPanel;
            // the loop body is empty because the condition does all the work.
            for (node = channelGrid;
                 node != null && node is not ScrollViewer { Content: StackPanel };
                 node = VisualTreeHelper.GetParent(node))
            {
            }

            // If the walk reaches the root without finding such a viewer, sizing is skipped and
            // the lookup is retried on the next call, since scrollHost stays null.
            if (node is not ScrollViewer viewer)
            {
                return;
            }

            // The viewer is cached and its SizeChanged is subscribed only once, because this
            // branch runs only while scrollHost is null.
            scrollHost = viewer;
            viewer.SizeChanged += OnProgressSizeChanged;
        }

        if (scrollHost.Content is not FrameworkElement content)
        {
            return;
        }

        // Top of the grid measured in the scroll content's coordinates, so the remaining viewport
        // space below the grid can be computed.
        double top = channelGrid.TranslatePoint(new Point(0.0, 0.0), content).Y;
        // Height left below the grid minus a 12 px bottom gap, but never under 240. With a 700 px
        // viewport and the grid at 300, this gives 388; at 500 it would be 188, so 240 is used.
        double available = Math.Max(240.0, scrollHost.ViewportHeight - top - 12.0);
        // MaxHeight is only written when it changes by more than 1 px, which avoids a layout pass
        // and a resize loop when the change is a rounding difference.
        if (Math.Abs(channelGrid.MaxHeight - available) > 1.0)
        {
            channelGrid.MaxHeight = available;
        }

        // The host's minimum height is lowered only when it exceeds the available space by more
        // than 40 px, so small differences leave it alone.
        if (gridHost != null && gridHost.MinHeight > available + 40.0)
        {
            gridHost.MinHeight = available;
        }
    }

    private void RefreshCameraRows()
    {
        CameraItemBuilder builder = new();
        builder.Window = this;
        builder.ShowAll = DeviceCatalog.IsSupportedTransport(camera);
        if (addButton != null)
        {
            // A non-short-circuit & is used, so both sides are evaluated. The button is shown when
            // a camera list exists and the transport is supported, or when there are no pending
            // changes and the stored flag is set.
            bool show = cameras != null & builder.ShowAll
                        || !hasChanges && BindingHelper.a<bool?>(BuildResourceKey(StringTable.IA())).GetValueOrDefault();
            addButton.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // The button can be clicked and focused only in the first case, so when it is shown
            // through the stored flag alone it is visible but inert.
            addButton.IsHitTestVisible = addButton.Focusable = cameras != null & builder.ShowAll;
        }

        IReadOnlyList<CameraDevice>? list = cameras;
        // With a camera list, every device becomes a row. Without one, rows come from the channel
        // statuses that pass the configured filter.
        CameraRow2[] items = list != null
            ? list.Select(builder.BuildItem).ToArray()
            : cameraStatuses.Where(DelegateCache.Instance.IsChannelConfigured).Select(builder.A).ToArray();
        // The existing rows are recorded before merging, so the PropertyChanged subscription below
        // can be limited to rows the builder treats as listed.
        builder.ExcludedItems = rows.ToHashSet();
        // Merges the new items into the bound collection in place, matched by camera slot, rather
        // than replacing ItemsSource, so the grid binding stays the same.
        DataGridHelper.A<CameraRow2>(rows, items, DelegateCache.Instance.GetCameraSlot, false);
        foreach (CameraRow2 row in rows.Where(builder.IsListed))
        {
            row.PropertyChanged += builder.OnPropertyChanged;
        }

        // Re-read after the merge because the visibility choices below depend on the merged row
        // count, not the freshly built array.
        items = rows.ToArray();
        UpdateClearButton();
        // The grid stays visible when it is empty but nothing has changed. The empty label appears
        // only when there are no rows and there are pending changes; the two conditions are exact
        // complements.
        channelGrid.Visibility = items.Length != 0 || !hasChanges ? Visibility.Visible : Visibility.Collapsed;
        emptyLabel.Visibility = items.Length == 0 && hasChanges ? Visibility.Visible : Visibility.Collapsed;
        if (hasChanges && gridHost != null)
        {
            BindingHelper.a(gridHost, BuildResourceKey(StringTable.hy()));
        }
    }

    private IEnumerable<CameraRow2> GetCameraRows()
    {
        return rows;
    }

    private void UpdateClearButton()
    {
        if (clearButton == null)
        {
            return;
        }

        int count = GetCameraRows().Count(DelegateCache.Instance.IsCameraTicked);
        clearButton.IsEnabled = count > 0;
        // With nothing ticked the plain caption is shown. Otherwise the caption embeds the count,
        // for example three ticked rows put 3 between the two string parts.
        clearButton.Content = count <= 0 ? StringTable.StringAt324() : $"{StringTable.Ia()}{count}{StringTable.StringAt301()}";
        bool visible = GetCameraRows().Any(DelegateCache.Instance.CanTickCamera)
                       || !hasChanges && BindingHelper.a<bool?>(BuildResourceKey(StringTable.IA())).GetValueOrDefault();
        clearButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns isCancelled, and the wizard buttons below are disabled whenever it is true.
    /// </summary>
    internal bool MaintenanceBusy
    {
        get
        {
            return isCancelled;
        }
    }

    private UIElement BuildWizardPage()
    {
        TabBuilder tabs = new();
        tabs.Owner = this;
        StackPanel page = new()
        {
            Margin = new Thickness(12)
        };
        page.Children.Add(CreateInfoCard(moduleStatusEight, StringTable.IB()));
        TabControl tabControl = new();
        tabControl.Style = (Style)FindResource(StringTable.FP());
        tabs.Tabs = tabControl;
        StackPanel backPanel = new();
        backButton = CreateActionButton(StringTable.Ib(), false, this);
        backButton.Click += tabs.OnStartClick;
        backPanel.Children.Add(backButton);
        activeEditor = new SettingsPanel(StringTable.IC(), StringTable.Ic(), ResolveUrlAsync, SaveCredentialsAsync, null)
        {
            LayoutKey = BindingHelper.A(camera.Id, camera.Transport, StringTable.Ic())
        };
        TrackEditor(activeEditor);
        tabs.AddTab(StringTable.ID(), new UIElement[]
        {
            CreateSectionCard(StringTable.ID(), backPanel, null),
            activeEditor
        });
        tabs.AddTab(StringTable.Id(), new UIElement[]
        {
            leftBorder = CreateSectionCard(StringTable.Id(), BuildAccountPanel(), bottomPage)
        });
        StackPanel progressPanel = new();
        Button syncButton = CreateActionButton(StringTable.IE(), false, this);
        syncButton.Click += tabs.OnSyncClick;
        nextButton = CreateActionButton(StringTable.Ie(), true, this);
        // Starts disabled and is disabled again at the end of the build; UpdateWizardButtons
        // enables it only when lastError2 is set.
        nextButton.IsEnabled = false;
        nextButton.Click += tabs.OnRefreshClick;
        progressPanel.Children.Add(new WrapPanel
        {
            Children =
            {
                syncButton,
                nextButton
            }
        });
        progressPanel.Children.Add(progressLabel);
        progressPanel.Children.Add(progressBar);
        tabs.AddTab(StringTable.Ie(), new UIElement[]
        {
            detailsBorder = CreateSectionCard(StringTable.Ie(), progressPanel, null)
        });
        StackPanel finishPanel = new();
        enableRadio = new RadioButton
        {
            Content = StringTable.IF(),
            GroupName = $"{StringTable.If()}{camera.Id}",
            IsChecked = true,
            Margin = new Thickness(0, 0, 0, 8)
        };
        finishPanel.Children.Add(enableRadio);
        disableRadio = new RadioButton
        {
            Content = StringTable.IG(),
            GroupName = $"{StringTable.If()}{camera.Id}",
            Margin = new Thickness(0, 0, 0, 8)
        };
        finishPanel.Children.Add(disableRadio);
        finishButton = CreateActionButton(StringTable.Ig(), false, this);
        finishButton.Click += tabs.Core;
        finishPanel.Children.Add(finishButton);
        tabs.AddTab(StringTable.IH(), new UIElement[]
        {
            CreateSectionCard(StringTable.IH(), finishPanel, null)
        });
        page.Children.Add(tabs.Tabs);
        StatusText.AttachTextBinding(progressText);
        Border statusFrame = new()
        {
            Padding = new Thickness(14, 14, 14, 14),
            Margin = new Thickness(0, 8, 0, 0),
            Width = SettingsPanel.FrameWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = progressText
        };
        Border statusBorder = CornerRadiusThemes.SetCornerResource(statusFrame, StringTable.hp());
        statusBorder.SetResourceReference(Border.BackgroundProperty, StringTable.fH());
        StatusText.BindVisibility(statusBorder, progressText);
        page.Children.Add(statusBorder);
        // Back and finish start non-interactive until UpdateWizardButtons enables them.
        foreach (Button? button in new[] { backButton, finishButton })
        {
            if (button != null)
            {
                DisableInteraction(button);
            }
        }

        if (nextButton != null)
        {
            nextButton.IsEnabled = false;
        }

        return page;
    }

    private void UpdateWizardButtons(bool enabled)
    {
        string? reason = enabled ? null : StringTable.Ih();
        SetButtonState(backButton, enabled && !MaintenanceBusy, reason);
        SetButtonState(finishButton, enabled && !MaintenanceBusy, reason);
        // Next additionally requires a recorded lastError2, so it stays disabled after a run that
        // recorded no error even when the wizard is otherwise enabled.
        SetButtonState(nextButton, enabled && !MaintenanceBusy && lastError2 != null, enabled ? null : reason);
    }

    private static string DescribeError(Exception error)
    {
        string message = error.Message;
        // The checks run in order with ordinal, case-sensitive matching, and the first fragment
        // found decides the message. Put more specific fragments first.
        if (message.Contains(StringTable.Ij(), StringComparison.Ordinal))
        {
            return StringTable.IK();
        }

        if (message.Contains(StringTable.Ik(), StringComparison.Ordinal))
        {
            return StringTable.IL();
        }

        if (message.Contains(StringTable.Il(), StringComparison.Ordinal) || message.Contains(StringTable.IM(), StringComparison.Ordinal))
        {
            return StringTable.Im();
        }
        else if (message.Contains(StringTable.IN(), StringComparison.Ordinal))
        {
            return StringTable.In();
        }

        // Messages that match none of the known fragments fall back to the shared exception
        // description.
        return CaltaRio.App.MainWindow.DescribeException(error);
    }

    private void ReleaseConnections()
    {
        // The timestamp is stamped before anything is disposed, so it is set even if a Dispose
        // call throws.
        lastChecked = DateTime.Now;
        // Only the client for the active transport is disposed. Any object belonging to the other
        // transport is left untouched.
        if (UsesOnvif)
        {
            onvifClient?.Dispose();
            onvifClient = null;
        }
        else
        {
            connection?.Dispose();
            connection = null;
            // The pending connect task is dropped together with the connection, so a later connect
            // starts fresh instead of reusing a task bound to the disposed connection.
            connectTask = null;
        }

        foreach (SettingsPanel section in sections)
        {
            section.ClearDocument();
        }

        // The close callback runs last, after connections and section documents have been
        // released.
        closeRequested2?.Invoke();
    }
}
