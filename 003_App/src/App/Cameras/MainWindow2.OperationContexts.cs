using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using App.Copying;
using App.Licensing;
using CaltaRio.App;
using Localization;
using Playback;
using Support;
using Camera = Devices.DeviceUser;

namespace App.Cameras
{
    public sealed partial class MainWindow2 : Window
    {
        private sealed class ApplyResultContext
        {
            public CheckResult Confirmation;
            /// <summary>
            /// A slot counts as unconfirmed when it is absent from the confirmed set; Confirmation
            /// must be assigned before this is called.
            /// </summary>
            internal bool IsUnconfirmed(int slot) => !Confirmation.Confirmed.Contains(slot);
        }

        private sealed class DeviceLookupContext
        {
            public global::D.RecordRange Request;
            /// <summary>
            /// Matching is by slot number alone, comparing against the request's From value.
            /// </summary>
            internal bool MatchesSlot(global::Devices.CameraChannel device) => device.Slot == Request.From;
        }

        private sealed class PasswordChangeContext
        {
            public global::D.RecordRange Request;
            internal bool MatchesRequestSlot(global::Devices.CameraChannel device) => device.Slot == Request.From;
        }

        private sealed class DeviceLookupItemContext
        {
            public global::Devices.CameraChannel Target;
            /// <summary>
            /// Matches on the target's address and protocol with 0 in the third argument; the shown
            /// filters never pass another value there.
            /// </summary>
            internal bool MatchesProtocol(global::Devices.CameraChannel device) => MatchesCamera(device, Target.Address, 0, Target.Protocol);
        }

        private sealed class NegatedProtocolFilter
        {
            public global::Devices.CameraChannel Target;
            /// <summary>
            /// Keeps devices that do not match the target's address under a fixed protocol value
            /// rather than the target's own protocol.
            /// </summary>
            internal bool NotMatchesProtocol(global::Devices.CameraChannel device) => !MatchesCamera(device, Target.Address, 0, StringTable.fq());
        }

        private sealed class AssignContext
        {
            public MainWindow2 Owner;
            public global::Devices.CameraChannel Target;

            internal async Task RunAsync(CancellationToken token)
            {
                var result = await Owner.ConnectAsync(token);
                // A fresh connection is requested for each run; the target's slot is passed on
                // with the same token so cancellation reaches both steps.
                await result.RestartAsync(Target.Slot, token);
            }

            internal bool IsOutsideProtocol(global::Devices.CameraChannel device) => !MatchesCamera(device, Target.Address, 0, StringTable.fq());
        }

        private sealed class UserNameMatcher
        {
            public MainWindow2 Owner;
            public UserEditWindow Account4;
            public Func<Camera, bool> Filter;
            internal bool MatchesOwnerName(Camera camera) => Owner.HasUsername(camera.Name);
            internal bool MatchesUserName(Camera camera) => AccountNames.Matches(camera.Name, Account4.UserName);
            internal bool MatchesUser(Camera camera) => AccountNames.Matches(camera.Name, Account4.UserName);
        }

        private sealed class AuditedOperation
        {
            public MainWindow2 Owner;
            public Camera Item;
            public UserEditWindow Account2;

            internal async Task RunAuditedAsync(CancellationToken token)
            {
                // The linked token cancels the operation when either the window's own cancellation
                // source or the caller's token fires, so closing the window also stops an
                // in-flight apply.
                using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(Owner.cancellation.Token, token))
                {
                    // A start entry is written before the apply so that every attempt leaves a
                    // record, even one that later fails or is cancelled.
                    CaltaRio.App.App.Audit.Record(StringTable.BBg(), StringTable.aLt(), Owner.camera.Id);
                    try
                    {
                        await Owner.ApplyDeviceAsync(Item, Account2, linkedSource.Token);
                        CaltaRio.App.App.Audit.Record(StringTable.BBg(), StringTable.dy(), Owner.camera.Id);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // The failure entry carries the formatted exception, and the rethrow keeps
                        // the original stack so callers still see the failure.
                        CaltaRio.App.App.Audit.Record(StringTable.BBg(), StringTable.StringAt299(), Owner.camera.Id, global::d.ErrorFormatter.SafeMessage(ex));
                        throw;
                    }
                }
            }
        }

        private sealed class DeleteContext
        {
            public MainWindow2 Owner;
            public Camera Item;

            internal async Task RemoveItemAsync(CancellationToken token)
            {
                // The account client is disposed when the block exits, whether the removal
                // succeeds or throws.
                using (var client = await Owner.FetchAccountsAsync(token))
                {
                    await client.RemoveItemAsync(Item, token);
                    // The local list is updated only after the remote removal completes; if that
                    // call throws, the item stays listed and the list still matches the recorder.
                    Owner.deviceList.Remove(Item);
                }
            }
        }

        private sealed partial class EditorPanelAdapter
        {
            public MainWindow2 Owner;
            public bool UseTabs;
            public StackPanel Panel;
            public TabControl Tabs;
            public List<SettingsPanel> Items;
            public Action<EditorSection> OnSelected;
            public Action<IReadOnlyList<SettingsPanel>> OnItemsChanged;
            public Func<CancellationToken, Task<(DateTime From, DateTime To)?>> DateRangeLoader;
            public Func<CancellationToken, Task<global::d.ReportResult>> ReportLoader;
            public Func<global::d.ReportRequest, CancellationToken, Task> ApplyLoader;
            public Func<string, string, string, bool> ConfirmAction;
            public Func<bool> CanSave;
            public Func<bool, CancellationToken, Task<App.Recovery.KeyedItem>> Resolver;
            public Func<IReadOnlyList<global::D.ChannelInfo>> EditorsProvider;

            internal void AddTab(string header, UIElement content, string group = null)
            {
                // Without tabs the content goes straight into the stack panel and the header and
                // group are dropped.
                if (!UseTabs) { Panel.Children.Add(content); return; }
                var tab = new TabItem { Header = header, Content = content };
                // A null group leaves the tab ungrouped.
                if (group != null) EvenTabPanel.SetGroup(tab, group);
                Tabs.Items.Add(tab);
            }
            internal void ShowItem(SettingsPanel panel) => Owner.ProcessEditorAsync(new SingleItemList<SettingsPanel>(panel), panel.Title);
            /// <summary>
            /// With no connection this reports no changes instead of throwing.
            /// </summary>
            internal bool HasChanges() => Owner.connection?.RestartPending() ?? false;
            internal int CurrentIndex() => Owner.cameraIndex;
            internal Task<byte[]> FetchBytesAsync(int index, CancellationToken token) => Owner.ReadBytesAsync(index, token, false);
            /// <summary>
            /// The delegate is created once and cached in a static field, so repeated calls reuse
            /// the same predicate.
            /// </summary>
            internal bool HasEditors() => Owner.sections.Any(DelegateCache.IsSavingEditor ??= DelegateCache.Instance.IsEditorSaving);
            internal void ShowEditors(EditorSection section) => Owner.ProcessEditorAsync(section.Editors.Where(DelegateCache.IsReadingEditor ??= DelegateCache.Instance.IsEditorNotSpecial).ToList(), section.Title);
            internal void ShowList(IReadOnlyList<SettingsPanel> panels) => Owner.ProcessEditorAsync(panels, StringTable.Gu());

            internal async Task<(DateTime From, DateTime To)?> LoadDateRangeAsync(CancellationToken token)
            {
                var result = await Owner.ConnectAsync(token);
                return await result.GetRecordingRangeAsync(token);
            }

            internal async Task<global::d.ReportResult> LoadReportAsync(CancellationToken token)
            {
                var result = await Owner.ConnectAsync(token);
                return await result.GetRecordingModeAsync(token);
            }

            internal async Task ApplyAsync(global::d.ReportRequest request, CancellationToken token)
            {
                var result = await Owner.ConnectAsync(token);
                await result.SetRecordingModeAsync(request, token);
            }

            /// <summary>
            /// No is the default result, so closing or dismissing the dialog counts as declining.
            /// </summary>
            internal bool ConfirmDialog(string message, string confirmText, string cancelText) =>
                MessageDialog.Show(Owner.DialogOwner, message, StringTable.hM(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, confirmText, cancelText, null) == MessageBoxResult.Yes;
            internal bool IsDirty() => Owner.connection?.RestartPending() ?? false;
            internal IReadOnlyList<global::D.ChannelInfo> GetEditorList() => Owner.cameraStatuses;
        }
    }
}
