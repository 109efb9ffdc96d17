/*
 * Switches the main window between its tabbed sections and manages the per-camera page shown in
 * the management area. OnSectionChanged reads the selected tab's Tag and animates from the
 * previous section's surfaces to the new ones. It then sets the visibility of each surface and
 * hands section-specific setup to a dispatch closure. Camera pages are built once per camera id,
 * cached in videoSessionsByDevice and videoElementsByDevice, and reused when the camera is
 * reopened. The single statusPanel moves between the detail panel and the open page's overview
 * slot. ReleaseCurrentCamera stamps a last-seen time that ReleaseIdleCameras later compares with
 * CacheExpiry to free idle pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>
    /// The enter motion is prepared before IsOpen is set, so the popup child starts from its
    /// bottom-anchored state when it appears.
    /// </summary>
    private void ShowPopupAtBottom(object sender, RoutedEventArgs args)
    {
        ElementMotion.PrepareEnter(datePickerPopup.Child, ElementMotion.Anchor.Bottom);
        datePickerPopup.IsOpen = true;
    }

    /// <summary>
    /// Returns at most one item: the selected device only when it is not a multi-channel device;
    /// otherwise an empty array, never null.
    /// </summary>
    private DeviceTreeItem[] GetSelectedDevices()
    {
        DeviceTreeItem selected = SelectedDeviceItem;
        if (selected != null && !HasMultipleChannels(selected))
        {
            return [selected];
        }
        return [];
    }

    private void UpdateCalendarMarks()
    {
        // The dates are converted to a set, so duplicate entries in selectedDates produce one
        // mark.
        CalendarMarks.SetDays(dateCalendar, selectedDates.ToHashSet());
    }

    /// <summary>
    /// Falls back to the default section tag when no TabItem is selected or its Tag is null.
    /// </summary>
    internal string CurrentSection =>
        (MainTabs.SelectedItem as TabItem)?.Tag?.ToString() ?? StringTable.DefaultSectionTag();

    internal void SelectTab(string section)
    {
        var finder = new TabFinder { ExpectedTag = section };
        // Single throws unless exactly one tab matches the tag through finder.MatchesTag, so
        // section must correspond to one tab.
        MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().Single(finder.MatchesTag);
    }

    /// <summary>
    /// Lists the surfaces that take part in a section's transition; a null or unknown tag gives an
    /// empty array. The default and playback sections share settingsSurfaceBorder.
    /// </summary>
    private UIElement[] GetSectionElements(string section)
    {
        if (section == null)
        {
            return [];
        }
        if (section == StringTable.DefaultSectionTag() || section == StringTable.PlaybackSectionTag())
        {
            return [settingsSurfaceBorder];
        }
        if (section == StringTable.ManagementSectionTag())
        {
            return [managementSurface, footerSurfaceBorder];
        }
        if (section == StringTable.RecordingsSectionTag())
        {
            return [treeSurfaceBorder, snapshotSurfaceBorder];
        }
        if (section == StringTable.ConfigSectionTag())
        {
            return [treeSurfaceBorder, timelineSurfaceBorder];
        }
        if (section == StringTable.PageSectionTag())
        {
            return [playbackSurfaceBorder];
        }
        if (section == StringTable.AcceptanceSectionTag())
        {
            return [treeSurfaceBorder, exportSurfaceBorder];
        }
        return [];
    }

    private void OnSectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Selection changes before the window has loaded, or ones whose selected item is not a
        // TabItem, are ignored.
        if (!IsLoaded || MainTabs.SelectedItem is not TabItem tab)
        {
            return;
        }
        var section = tab.Tag?.ToString() ?? StringTable.DefaultSectionTag();
        var dispatch = new DispatchRefreshClosure { Window = this, Section = section };

        static bool ShowsTiles(string value) =>
            value == StringTable.DefaultSectionTag() || value == StringTable.PlaybackSectionTag();

        // hoveredCameraName holds the previously shown section tag. No transition is made when the
        // section is unchanged. When the new section shows tiles, only the first outgoing element
        // is captured; for example, Management to Default snapshots [managementSurface] out of
        // [managementSurface, footerSurfaceBorder]. The using disposes the transition when the
        // method ends, after SetArriving has named the incoming elements.
        using var transition = section == hoveredCameraName
            ? null
            : ElementMotion.BeginSnapshotTransition(contentGrid,
                ShowsTiles(section) ? GetSectionElements(hoveredCameraName)[..1] : GetSectionElements(hoveredCameraName));

        // The new tag is stored before the later steps, so the next change compares against it.
        hoveredCameraName = section;
        if (section != StringTable.DefaultSectionTag())
        {
            RefreshActiveTiles();
        }
        ApplyResourceSizes();
        // SwitchViewMode gets true only for the playback section and is skipped until VideoReady
        // is set.
        if (ShowsTiles(section) && VideoReady)
        {
            SwitchViewMode(section == StringTable.PlaybackSectionTag());
        }
        timelinePanel.Visibility = ShowsTiles(section) ? Visibility.Visible : Visibility.Collapsed;
        RefreshPageLabels();
        treeHeaderPanel.Visibility = section == StringTable.DefaultSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        clipPanel.Visibility = section == StringTable.PlaybackSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        settingsSurfaceBorder.Visibility = ShowsTiles(section) ? Visibility.Visible : Visibility.Collapsed;
        managementSurface.Visibility = section == StringTable.ManagementSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        treeSurfaceBorder.Visibility = section == StringTable.RecordingsSectionTag()
            || section == StringTable.ConfigSectionTag()
            || section == StringTable.AcceptanceSectionTag()
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Only the two tile sections set the record count text and tooltip; other sections keep
        // whatever was set last.
        if (section == StringTable.DefaultSectionTag())
        {
            recordCountText.Text = StringTable.DefaultRecordCountText();
            recordLabelText.Visibility = Visibility.Collapsed;
            openRecordsButton.ToolTip = StringTable.DefaultRecordsTooltip();
        }
        else if (section == StringTable.PlaybackSectionTag())
        {
            recordCountText.Text = StringTable.PlaybackRecordCountText();
            recordLabelText.Visibility = Visibility.Collapsed;
            openRecordsButton.ToolTip = StringTable.PlaybackRecordsTooltip();
        }
        playbackGrid.Visibility = ShowsTiles(section) ? Visibility.Visible : Visibility.Collapsed;
        footerSurfaceBorder.Visibility = section == StringTable.ManagementSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        snapshotSurfaceBorder.Visibility = section == StringTable.RecordingsSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        timelineSurfaceBorder.Visibility = section == StringTable.ConfigSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        playbackSurfaceBorder.Visibility = section == StringTable.PageSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        footerContent.Visibility = section == StringTable.PageSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        footerText.FontSize = 13;
        exportSurfaceBorder.Visibility = section == StringTable.AcceptanceSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        // The transition is null when the section did not change, so no arriving elements are
        // named then.
        transition?.SetArriving(GetSectionElements(section));

        // Section-specific setup goes through dispatch.DispatchInvoke, which carries this window
        // and the section tag. The default section has no branch here.
        if (section == StringTable.RecordingsSectionTag())
        {
            dispatch.DispatchInvoke(ShowWallSection);
        }
        else if (section == StringTable.AcceptanceSectionTag())
        {
            dispatch.DispatchInvoke(ShowPanelsView);
        }
        else if (section == StringTable.ConfigSectionTag())
        {
            dispatch.DispatchInvoke(ShowConfigSection);
        }
        else if (section == StringTable.PageSectionTag())
        {
            dispatch.DispatchInvoke(ApplyPageContent);
        }
        else if (section == StringTable.PlaybackSectionTag())
        {
            dispatch.DispatchInvoke(dispatch.RefreshLayout);
        }
        else if (section == StringTable.ManagementSectionTag())
        {
            dispatch.DispatchInvoke(ShowSelectedCamera);
        }

        // When any camera page exists, the focused camera is released, which stamps its last-seen
        // time, and statusPollTimer is started if it was stopped.
        if (videoSessionsByDevice.Count > 0)
        {
            ReleaseCurrentCamera();
            if (!statusPollTimer.IsEnabled)
            {
                statusPollTimer.Start();
            }
        }
        PlaybackSelectionEnabled = section == StringTable.PlaybackSectionTag();
        UpdateSelectAllTickState();
        exportGrid.Visibility = section == StringTable.PlaybackSectionTag() ? Visibility.Visible : Visibility.Collapsed;
        // The zoom-in and pan-right buttons are hidden only in the playback section.
        zoomInButton.Visibility = panRightButton.Visibility =
            section == StringTable.PlaybackSectionTag() ? Visibility.Collapsed : Visibility.Visible;
        footerVersionText.Visibility = ShowsTiles(section) ? Visibility.Collapsed : Visibility.Visible;
        if (section == StringTable.PlaybackSectionTag())
        {
            RedrawTimeline();
        }
        footerText.Visibility = ShowsTiles(section) ? Visibility.Collapsed : Visibility.Visible;
        // ActualWidth comes from the last layout pass, not from the Visibility set above. A
        // laid-out timeline panel gives a 14-unit left margin, otherwise 3.
        footerText.Margin = new Thickness(timelinePanel.ActualWidth > 0 ? 14 : 3, 0, 12, 0);
        DialogHost.ShowSection(this, section);
        UpdatePtzControls();
    }

    /// <summary>
    /// The AcceptancePage is created on the first visit and reused afterwards. Each visit places
    /// its Body and Navigation again and rebuilds its camera list.
    /// </summary>
    private void ShowPanelsView()
    {
        recordingSession ??= new AcceptancePage(this, GetCameraCopy);
        settingsContent.Content = recordingSession.Body;
        treeContent.Content = recordingSession.Navigation;
        recordingSession.RebuildCameraList();
    }

    private void ShowWallSection()
    {
        // Until a VLC instance exists, a spinner stands in the tree area and nothing is cached, so
        // the next visit tries again.
        if (VlcInstanceProvider.Current == null)
        {
            treeContent.Content = new ConnectingSpinner
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            return;
        }
        // On later visits the window is reused. Its list is refreshed with the recording paths of
        // the current tiles, compared case-insensitively, and the cached folder panel is shown
        // again.
        if (videoSurface != null)
        {
            videoSurface.RefreshListAsync(AllTiles
                .Where(DelegateCache2.Instance.IsRecordingTile)
                .Select(DelegateCache2.Instance.GetRecordingPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase));
            treeContent.Content = fullscreenHost;
            return;
        }
        try
        {
            // The permission demand comes before construction, so if it throws, videoSurface stays
            // null, the error is shown, and the next visit retries.
            AccessGuard.Demand(StringTable.PlaybackSectionTag());
            videoSurface = new RecordingsWindow(
                VlcInstance,
                AllTiles
                    .Where(DelegateCache2.Instance.IsRecordingActive)
                    .Select(DelegateCache2.Instance.GetRecordingFile)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase),
                videoTiles,
                GetCameraLabel,
                CancelDownload)
            {
                Owner = this,
                ShowInTaskbar = false
            };
            // The channel list goes into playbackContent and the folder panel into the tree area.
            // The folder panel is kept in fullscreenHost for the reuse path above.
            playbackContent.Content = videoSurface.CollapseChannelList();
            fullscreenHost = videoSurface.BuildFolderPanel();
            treeContent.Content = fullscreenHost;
            App.Audit.Record(StringTable.AuditRecordingsOpened(), StringTable.AuditSectionCategory(), null, null, null, null);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    private void ShowConfigSection()
    {
        // ConfigWindow is created once; later visits only put the cached navigation element back,
        // and only the first visit is audited.
        if (layoutState != null)
        {
            treeContent.Content = overlayElement;
            return;
        }
        layoutState = new ConfigWindow(this) { Owner = this, ShowInTaskbar = false };
        exportContent.Content = layoutState.CreateBody();
        overlayElement = layoutState.CreateNavigation();
        treeContent.Content = overlayElement;
        App.Audit.Record(StringTable.AuditConfigOpened(), StringTable.AuditSectionCategory(), null, null, null, null);
    }

    private void ShowSelectedCamera()
    {
        // IsCameraBlocked writes an audit entry and a status message. Because && short-circuits,
        // it runs only when a camera with connection info is selected.
        CameraConfig camera = ManagedCamera;
        if (camera != null && CameraSyncHelper.HasConnectionInfo(camera) && !IsCameraBlocked(camera))
        {
            OpenCameraPage(camera);
            return;
        }
        // With no camera to open, a visible page is hidden while keeping the list selection;
        // otherwise statusPanel is returned to the detail panel.
        if (snapshotContent.Visibility == Visibility.Visible)
        {
            HideCameraPage(true);
            return;
        }
        AttachCameraPage(null);
    }

    /// <summary>
    /// Moves the single statusPanel into the page's OverviewSlot, or back into detailPanel when
    /// page is null. A WPF element can have only one parent, so it is first removed from its
    /// current Panel or ContentControl.
    /// </summary>
    private void AttachCameraPage(MainWindow2 page)
    {
        ContentControl slot = page?.OverviewSlot;
        if (slot != null && slot.Content == statusPanel)
        {
            return;
        }
        switch (statusPanel.Parent)
        {
            case Panel panel:
                panel.Children.Remove(statusPanel);
                break;
            case ContentControl host:
                host.Content = null;
                break;
        }
        if (slot != null)
        {
            slot.Content = statusPanel;
            return;
        }
        // Inserts right after infoPanel. If infoPanel is not in detailPanel, IndexOf returns -1
        // and the panel goes in at index 0.
        detailPanel.Children.Insert(detailPanel.Children.IndexOf(infoPanel) + 1, statusPanel);
    }

    private void OpenSelectedCamera(object sender, RoutedEventArgs args)
    {
        CameraConfig camera = ManagedCamera;
        if (camera == null)
        {
            ShowInfoStatus(StringTable.NoCameraSelectedMessage());
            return;
        }
        if (IsCameraBlocked(camera))
        {
            return;
        }
        // Single throws unless exactly one tab satisfies IsTabMatch; the tab is selected before
        // the page opens.
        MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().Single(DelegateCache2.Instance.IsTabMatch);
        OpenCameraPage(camera);
    }

    /// <summary>
    /// Returns true when the camera must not be opened. The general camera-page permission is
    /// checked first, then the per-camera restriction by id. Each denial is audited with the camera
    /// id and shown as a neutral status message.
    /// </summary>
    private bool IsCameraBlocked(CameraConfig camera)
    {
        if (!AccessGuard.IsAllowed(StringTable.CameraPagePermission()))
        {
            App.Audit.Record(StringTable.AuditCameraPageDenied(), StringTable.AuditCameraCategory(), camera.Id,
                StringTable.PermissionDeniedReason(), null, null);
            ShowNeutralStatus(AccessGuard.DescribeDenial(StringTable.CameraPagePermission()));
            return true;
        }
        if (!AccessCheck.IsGuidRestricted(camera.Id))
        {
            return false;
        }
        App.Audit.Record(StringTable.AuditCameraRestricted(), StringTable.AuditCameraCategory(), camera.Id,
            StringTable.RestrictedReason(), null, null);
        ShowNeutralStatus(camera.Name + StringTable.StringAt297() + AccessCheck.DescribeRestriction(AccessCheck.CurrentRestriction()));
        return true;
    }

    private void OpenCameraPage(CameraConfig camera)
    {
        var pageContext = new CameraListClosure { Window = this, Camera29 = camera };

        // Chooses the page and section to restore. The first source is the page still focused for
        // a different cached camera. Next comes this camera's own cached page, if it has a
        // CurrentPage. Last are searchText and playbackFilter, saved by HideCameraPage. For
        // example, with camera A on page X, opening camera B opens it on X in A's section.
        MainWindow2 previous = null;
        if (pendingFocusDeviceId is { } pendingId
            && pendingId != camera.Id
            && videoSessionsByDevice.TryGetValue(pendingId, out var pendingPage))
        {
            previous = pendingPage;
        }
        MainWindow2 existing = previous == null
            && videoSessionsByDevice.TryGetValue(camera.Id, out var ownPage)
            && ownPage.CurrentPage != null
            ? ownPage
            : null;
        string page = previous?.CurrentPage ?? existing?.CurrentPage ?? searchText;
        string section = previous != null ? previous.CurrentSection : existing != null ? existing.CurrentSection : playbackFilter;

        // The current camera is released only when switching to a different one, so reopening the
        // same camera does not stamp a last-seen time.
        if (pendingFocusDeviceId != camera.Id)
        {
            ReleaseCurrentCamera();
        }
        pendingFocusDeviceId = camera.Id;
        // The last-seen entry is removed, so ReleaseIdleCameras will not free this page while it
        // is focused.
        lastSeenByDevice.Remove(camera.Id);
        statusPollTimer.Start();

        // Pages and their event handlers are created only on first open, so reopening a camera
        // never subscribes the handlers twice.
        if (!videoSessionsByDevice.TryGetValue(camera.Id, out var cameraPage))
        {
            var panelContext = new CameraPanelContext { Parent = pageContext };
            cameraPage = new MainWindow2(camera, recordingsByCamera.GetValueOrDefault(camera.Id))
            {
                KnownCameras = pageContext.GetOtherCameras,
                UpdateKnownPasswords = pageContext.ConnectCamera
            };
            cameraPage.CameraChanged += OnCameraChanged;
            cameraPage.CloseRequested += CloseCameraPage;
            panelContext.CameraId5 = camera.Id;
            cameraPage.FactsRead += panelContext.OnStatusUpdated;
            cameraPage.Unreachable += panelContext.OnStatusFailed;
            cameraPage.AccountPasswordChanged += panelContext.ReconnectAsync;
            cameraPage.Restarted += panelContext.MarkRestarting;
            videoSessionsByDevice[camera.Id] = cameraPage;
            // The detached overview element is cached; it is what snapshotContent shows for this
            // camera from now on.
            videoElementsByDevice[camera.Id] = cameraPage.DetachOverview();
        }
        AttachCameraPage(cameraPage);

        // The transition goes from the detail view to the page view and finishes when the block
        // ends, before navigation and reload start.
        using (var transition = ElementMotion.BeginSnapshotTransition(footerSurfaceBorder, [detailScrollViewer, snapshotContent]))
        {
            snapshotContent.Content = videoElementsByDevice[camera.Id];
            detailScrollViewer.Visibility = Visibility.Collapsed;
            snapshotContent.Visibility = Visibility.Visible;
            transition?.SetArriving([snapshotContent]);
        }
        cameraPage.NavigateTo(page, section);
        cameraPage.ReloadAsync2();
        ShowInfoStatus(StringTable.StringAt2());
    }

    private void CloseCameraPage()
    {
        HideCameraPage(false);
    }

    /// <summary>
    /// keepSelection is true when called from ShowSelectedCamera and false on a close request from
    /// the page.
    /// </summary>
    private void HideCameraPage(bool keepSelection)
    {
        // Saves the focused page's page and section, so OpenCameraPage can restore them when it
        // has no other source.
        if (pendingFocusDeviceId is { } id && videoSessionsByDevice.TryGetValue(id, out var page))
        {
            searchText = page.CurrentPage;
            playbackFilter = page.CurrentSection;
        }

        using (var transition = ElementMotion.BeginSnapshotTransition(footerSurfaceBorder, [snapshotContent]))
        {
            snapshotContent.Visibility = Visibility.Collapsed;
            snapshotContent.Content = null;
            AttachCameraPage(null);
            detailScrollViewer.Visibility = Visibility.Visible;
            transition?.SetArriving([detailScrollViewer]);
        }
        // The camera is released after the view is swapped back, and the poll timer is started if
        // it was stopped.
        ReleaseCurrentCamera();
        if (!statusPollTimer.IsEnabled)
        {
            statusPollTimer.Start();
        }
        if (keepSelection)
        {
            return;
        }
        // On close, the list selection is cleared and keyboard focus moves to the former item's
        // container, if one has been generated.
        var selected = DeviceList.SelectedItem;
        DeviceList.SelectedItem = null;
        if (selected != null && DeviceList.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem item)
        {
            item.Focus();
        }
        ShowInfoStatus(StringTable.CameraPageClosedMessage());
    }

    private void OnCameraChanged(CameraConfig updated)
    {
        var replace = new CameraReplaceClosure { Target = updated };
        // Nothing happens when the camera is not in the list or the same instance is passed back.
        CameraConfig existing = cameras.FirstOrDefault(replace.MatchesTarget);
        if (existing == null || existing == updated)
        {
            return;
        }
        try
        {
            // The whole list is saved with the replacement before any in-memory change. On an I/O,
            // access, argument or cryptography failure, the error is shown and the cameras list is
            // left as it was.
            cameraStore.Save(cameras.Select(replace.ReplaceIfMatch));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or CryptographicException)
        {
            ShowError(exception);
            return;
        }
        var index = cameras.IndexOf(existing);
        if (index >= 0)
        {
            cameras[index] = updated;
        }
        // Copies existing with updated's HttpPort and compares by record value equality. For
        // example, port 80 changed to 8080 with everything else equal gives true, and the cached
        // data is kept.
        var onlyPortChanged = (existing with { HttpPort = updated.HttpPort }) == updated;
        if (!onlyPortChanged)
        {
            // Any other change raises the retry count to one more than GetAlarmCount and drops the
            // cached state, recordings, probe result and snapshots for that id.
            retryCountByDevice[updated.Id] = GetAlarmCount(updated.Id) + 1;
            cameraStateById.Remove(updated.Id);
            recordingsByCamera.Remove(updated.Id);
            probeCache.Invalidate(updated.Id);
            snapshotsByDevice.Remove(updated.Id);
        }
        RestoreSelection();
        ShowInfoStatus(onlyPortChanged
            ? $"{StringTable.PortChangedPrefix()}{updated.HttpPort}{StringTable.PortChangedSuffix()}"
            : StringTable.CameraUpdatedMessage());
    }

    /// <summary>
    /// Stamps the UTC time at which the focused camera was let go, then clears the focus; with no
    /// focused camera, only the clear happens.
    /// </summary>
    private void ReleaseCurrentCamera()
    {
        if (pendingFocusDeviceId is { } id)
        {
            lastSeenByDevice[id] = DateTime.UtcNow;
        }
        pendingFocusDeviceId = null;
    }

    private void ReleaseIdleCameras()
    {
        // Iterates over a copy because entries are removed inside the loop, and changing a
        // Dictionary while enumerating it throws.
        foreach (var entry in lastSeenByDevice.ToArray())
        {
            // Skips the focused camera, entries stamped less than CacheExpiry ago, and devices
            // with maintenance in progress.
            if (pendingFocusDeviceId == entry.Key
                || DateTime.UtcNow - entry.Value < CacheExpiry
                || IsMaintenanceBusy(entry.Key))
            {
                continue;
            }
            if (videoSessionsByDevice.TryGetValue(entry.Key, out var page))
            {
                // Only the page's resources are released; the page stays in videoSessionsByDevice
                // and is reused when the camera is reopened.
                page.ReleaseResources();
            }
            lastSeenByDevice.Remove(entry.Key);
        }
        // The timer stops once no last-seen stamps remain.
        if (lastSeenByDevice.Count == 0)
        {
            statusPollTimer.Stop();
        }
    }

    private bool EnsurePermission()
    {
        if (AccessGuard.IsAllowed(StringTable.AddCameraPermission()))
        {
            return true;
        }
        // The message names the first registry entry matching IsKeyMatch; First throws if there is
        // none.
        ShowStatusLine(StringTable.PermissionRequiredPrefix()
            + DeviceRegistry.All.First(DelegateCache2.Instance.IsKeyMatch).Name
            + StringTable.PermissionRequiredSuffix(), StatusTone.Failure);
        return false;
    }

    private CameraGroup GetTargetGroup(object sender)
    {
        // The DataContext of the clicked element takes precedence over the grid's selected row.
        return (sender as FrameworkElement)?.DataContext as CameraGroup ?? DeviceGrid.SelectedItem as CameraGroup;
    }

    private void OnDeleteGroupClicked(object sender, RoutedEventArgs args)
    {
        CameraGroup group = GetTargetGroup(sender);
        if (group == null)
        {
            ShowInfoStatus(StringTable.NoGroupSelectedMessage());
            return;
        }
        if (!MessageDialog.Confirm(this,
                $"{StringTable.DeleteGroupPrefix()}{group.Name}{StringTable.DeleteGroupMiddle()}{group.Members.Count}{StringTable.DeleteGroupSuffix()}",
                StringTable.DeleteGroupTitle()))
        {
            return;
        }
        // The group is removed from memory before cameraCatalog.Save, and no exception from the
        // save is caught here.
        alertItems.Remove(group);
        cameraCatalog.Save(alertItems);
        ShowStatusLine(StringTable.GroupDeletedMessage(), StatusTone.Success);
    }

    /// <summary>
    /// Ignored during a drag. Toggling the expanded tile collapses it, and any other tile replaces
    /// it as the expanded one. VideoGrid gets focus only when a tile ends up expanded.
    /// </summary>
    private void ToggleExpandedTile(CameraTile tile)
    {
        if (isDragInProgress)
        {
            return;
        }
        _expandedTile = _expandedTile == tile ? null : tile;
        OnTileStateChanged(tile);
        RebuildVideoGrid();
        if (_expandedTile != null)
        {
            VideoGrid.Focus();
        }
        App.Audit.Record(StringTable.AuditTileExpand(),
            _expandedTile == null ? StringTable.TileRestoredDetail() : StringTable.TileExpandedDetail(),
            tile.Config?.Id, null, null, null);
    }
}
