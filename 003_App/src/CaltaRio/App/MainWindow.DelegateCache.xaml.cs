/*
 * Supplies MainWindow with small predicates, selectors, factories and task starters that LINQ
 * queries and event hooks can take as delegates, over device tree items, camera tiles, channel
 * slots, tabs, camera profiles and device add outcomes. The nested class has one shared static
 * instance; its methods read no instance state, so that one object can back every delegate. The
 * static fields are delegate slots whose shapes match these methods. In the one use shown,
 * HasLiveDescendant fills its slot with ??= on the first call and reuses the same delegate after
 * that. All fields are static, so every window shares them.
 */
namespace CaltaRio.App;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using global::App.Cameras;
using global::App.Charting;
using global::App.Licensing;
using global::App.Recovery;
using global::Playback;
using global::Support;
using global::Localization;
using global::D;
using CaltaRio.Core;
using LibVLCSharp.Shared;

public partial class MainWindow : Window, IMainView {

    /// <summary>
    /// Outcome of trying to add one device. Added gets its own messages in BuildOutcomeSummary and
    /// Duplicate gets its own, while Invalid and Failed share the default branch there.
    /// </summary>
    enum DeviceAddOutcome {
        Added,
        Invalid,
        Duplicate,
        Failed,
    }

    [Serializable]
    private sealed partial class DelegateCache2 {
        /// <summary>
        /// These static slots start as null and are shared by every MainWindow. A slot holds a
        /// delegate only after code assigns one. For example, ChannelItemLiveFilter is filled
        /// lazily inside HasLiveDescendant.
        /// </summary>
        public static Func<DeviceTreeItem, bool> ManagementSelectedItemFilter;
        public static Func<DeviceTreeItem, bool> ChannelItemFilter;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForTree;
        public static Func<TabItem, bool> TabItemFilter;
        public static Func<int> NextSequenceValue;
        public static Func<CameraTile, bool> PlayingStreamFilter;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForMenu;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForSelection;
        public static Func<DeviceTreeItem, (int, string)> ChannelItemToKeyPair;
        public static Func<CameraTile, Task> StreamStartTask;
        public static Action<Task<LibVLC>> LibVlcDisposer;
        public static Func<CameraTile, bool> StreamFilterForRecording;
        public static Func<CameraConfig, string> CameraPathSelector;
        public static Func<CameraTile, bool> StreamFilterForTalking;
        public static Func<string, string> PathPrefixer;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForConfig;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForOnline;
        public static Func<ChannelInfo, bool> SlotFilterForConfigured;
        public static Func<ChannelInfo, int> SlotNumberSelector;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForRows;
        public static Func<CameraConfig, string> CameraLabelSelector;
        public static Func<CameraTile, Task> StreamStartTaskAlt;
        public static Func<(CameraConfig, DeviceAddOutcome, string), bool> AddOutcomeAddedFilter;
        public static Func<(CameraConfig, DeviceAddOutcome, string), bool> AddOutcomeInvalidFilter;
        public static Func<(CameraConfig, DeviceAddOutcome, string), string> AddOutcomeMessageSelector;
        public static Func<DeviceTreeItem, bool> ChannelItemFilterForDetail;
        public static Func<string, bool> NonBlankTextFilter;
        public static Func<ChannelInfo, bool> SlotFilterForStateKnown;
        public static Func<ChannelInfo, bool> SlotFilterForOnline;
        public static Func<ChannelInfo, bool> SlotFilterForReachable;
        public static Func<Border, int> BorderSlotNumberSelector;
        public static Func<Border, object> BorderSlotTagSelector;
        public static Func<TabItem, bool> TabItemFilterForAltTag;
        public static Func<(string, bool, string), bool> ResultFailureFilter;
        public static Func<(string, bool, string), bool> ResultSuccessFilter;
        public static Func<DeviceTreeItem, Guid> CameraIdSelector;
        public static Func<DeviceTreeItem, Guid> CameraIdSelectorForSort;
        public static Func<DeviceTreeItem, Guid> CameraIdSelectorForFilter;
        public static Func<CameraConfig, string> CameraPasswordSelector;
        public static Func<string, bool> TextLengthFilter;
        public static Func<TabItem, bool> TabItemFilterForPlainTag;
        public static Func<TabItem, bool> TabItemFilterForRootTag;
        public static Func<CameraConfig, string> CameraLabelWithPrefixSelector;
        public static Func<CameraConfig, Guid> CameraGuidSelector;
        public static Func<CameraConfig, CancellationToken, Task> CameraProbeTask;
        public static Func<CameraConfig, string> CameraDisplaySelector;
        public static Func<CameraConfig, CancellationToken, Task> CameraLiveProbeTask;
        public static Func<(string, bool, string), bool> ResultSucceededFilter;
        public static Func<(string, bool, string), TextBlock> ResultTextBlockBuilder;
        public static Func<CameraConfig, bool> PlainTransportFilter;
        public static Func<DeviceTreeItem, CameraConfig> ChannelItemCameraSelector;
        public static Func<CameraConfig, IReadOnlyList<object>> CameraRowValuesSelector;
        public static Func<CameraConfig, CameraConfig> CameraCloneSelector;
        public static Func<(CameraConfig, DeviceAddOutcome, string), (string, bool, string)> OutcomeSummarySelector;
        public static Func<(CameraConfig, DeviceAddOutcome, string), bool> AddOutcomeSucceededFilter;
        public static Func<DeviceTreeItem, CameraConfig> TreeItemCameraSelector;
        public static Func<CameraConfig, bool> CameraHasNoIdFilter;
        public static Func<ProblemDetail, object> HealthRowSelector;
        public static Func<DeviceStatus, DateTime?> HealthCheckTimeSelector;
        public static Func<ProblemDetail, Guid> HealthDeviceIdSelector;
        public static Func<DeviceTreeItem, CameraConfig> TreeItemCameraSelectorAlt;
        public static Func<TabItem, bool> TabItemVisibleFilter;
        public static Func<int, bool> AlwaysTrueFilter;
        public static Func<int, bool> AlwaysFalseFilter;
        public static Func<(CameraChannel, int), CameraChannel> PairFirstItemSelector;
        public static Func<(CameraChannel, int), int> PairSecondItemSelector;
        public static Func<CameraTile, int, (CameraTile, int)> StreamIndexPairer;
        public static Func<(CameraChannel, int, CameraConfig), bool> CameraAttachedFilter;
        public static Func<DeviceTreeItem, bool> ChannelLeafFilter;
        public static Func<(PageItem, int), PageItem> PendingCameraFromPairSelector;
        public static Func<(PageItem, int), PageItem> PendingCameraFromPairSelectorAlt;
        public static Func<CameraTile, Task> StreamStartTaskB;
        public static Func<PageItem, int, (PageItem, int)> PendingCameraIndexPairer;
        public static Func<PageItem, CameraSnapshot> PendingCameraSnapshotSelector;
        public static Func<PageItem, bool> PendingCameraFilter;
        public static Func<string, bool> TrimmedTextFilter;
        public static Func<string, string> TextTrimmer;
        public static Func<CameraConfig, ChannelAssignWindow.ChannelTarget> DeviceSlotSelector;
        public static Func<ChannelAssignWindow.ChannelTarget, string> SlotDeviceSelector;
        public static Func<ChannelAssignWindow.ChannelTarget, int> SlotIndexSelector;
        public static Func<string, string> TextPassThrough;
        public static Func<Window, bool> WindowActiveFilter;
        public static Func<ChannelAssignWindow.ChannelRow, bool> ProbeEntryFilter;
        public static Func<ChannelAssignWindow.ChannelRow, bool> ProbeRecorderFilter;
        public static Func<ChannelAssignWindow.ChannelRow, Guid> ProbeRecorderIdSelector;
        public static Func<ChannelAssignWindow.ChannelRow, bool> ProbeNotFailedFilter;
        public static Func<CameraTile, bool> StreamRecordingFilter;
        public static Func<CameraTile, bool> StreamRecordingFilterAlt;
        public static Func<string> DataRootPathSelector;
        public static Func<string, bool> NonBlankTextFilterAlt;
        public static Func<TabItem, bool> TabItemFilterForCustomTag;
        public static Func<LibVLC> LibVlcFactory;
        public static Func<CameraTile, bool> StreamActiveFilter;
        public static Func<CameraTile, bool> StreamActiveFilterAlt;
        public static Func<TabItem, bool> TabItemFilterForKeyTag;
        public static DragEventHandler DragEffectsHandler;
        public static Func<ComboBoxItem, int, (ComboBoxItem, int)> ComboItemIndexPairer;
        public static Func<CameraTile, bool> StreamVisibleFilter;
        public static Func<CameraTile, bool> StreamCapturingFilter;
        public static Func<CameraTile, string> StreamDisplayNameSelector;
        public static Func<CameraTile, Task> StreamStartTaskC;
        public static Func<CameraTile, Task> StreamStartTaskD;
        public static Func<DeviceTreeItem, bool> ManagementCheckedFilter;
        public static Func<DeviceTreeItem, Guid> CameraIdSelectorForLink;
        public static Func<DeviceTreeItem, Guid> CameraIdSelectorForBinding;
        public static Func<DeviceTreeItem, object> CameraIdObjectSelector;
        public static Func<CameraProfile, bool> AjcPrefixTokenFilter;
        public static Func<CameraProfile, bool> ChannelWithoutPrefixFilter;
        public static Func<CameraProfile, int> ProfileChannelSelector;
        public static Func<IGrouping<int, CameraProfile>, int> ProfileGroupKeySelector;
        public static Func<CameraProfile, long> ProfilePixelAreaSelector;
        public static Func<CameraProfile, bool> SuffixTokenFilter;
        public static Func<ChannelInfo, int> SlotNumberSelectorForSort;
        public static Func<DeviceTreeItem, bool> ChannelNodeFilter;
        public static Func<CameraProfile, bool> PrefixSuffixTokenFilter;
        public static Func<ChannelInfo, bool> SlotStateKnownFilter;
        public static Func<ChannelInfo, bool> SlotLiveFilter;
        public static Func<int, ChannelInfo> SlotFactory;
        public static Func<CameraTile, Task> StreamStartTaskE;
        public static Func<DeviceTreeItem, bool> PlaceholderFilter;
        /// <summary>
        /// Filled on first use by HasLiveDescendant with Instance.IsLiveSelectedItem, which calls
        /// back into HasLiveDescendant. Later calls reuse this delegate instead of creating a new
        /// one for each tree level.
        /// </summary>
        public static Func<DeviceTreeItem, bool> ChannelItemLiveFilter;
        public static Func<DeviceTreeItem, bool> TreeItemFilterA;
        public static Func<DeviceTreeItem, bool> TreeItemFilterB;
        public static Func<DeviceTreeItem, bool> TreeItemFilterC;
        public static Func<DeviceTreeItem, bool> TreeItemFilterD;
        public static Func<DeviceTreeItem, bool> TreeItemFilterE;
        public static Func<DeviceTreeItem, bool> TreeItemFilterF;
        public static Func<CameraTile, bool> StreamFilterForRows;
        public static Func<string, string> TextNormalizer;
        public static Func<IGrouping<string, string>, int> TextGroupCountSelector;
        public static Func<CameraTile, Task> StreamStartTaskF;
        public static Action CacheResetAction;
        public static Func<DeviceTreeItem, bool> TreeItemFilterG;
        public static Func<CameraTile, bool> StreamFilterForSelection;
        public static Func<DeviceTreeItem, bool> TreeItemFilterH;
        public static Func<DeviceTreeItem, bool> TreeItemFilterI;
        public static Func<DeviceTreeItem, bool> TreeItemFilterJ;
        public static Func<DeviceTreeItem, string> TreeItemLabelSelector;
        public static Func<DeviceTreeItem, Guid> TreeItemGuidSelector;
        public static Func<IGrouping<Guid, DeviceTreeItem>, (CameraConfig, int[])> GuidGroupToCameraSlots;
        public static Func<(CameraConfig, int[]), bool> CameraSlotsNonEmptyFilter;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), bool> ProbeFailureFilterA;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), bool> ProbeFailureFilterB;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), bool> ProbeFailureFilterC;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), bool> ProbeFailureFilterD;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), string> ProbeFailureTextA;
        public static Func<(CameraConfig, UsageQueries.DailyUsage, Exception), string> ProbeFailureTextB;
        public static Func<CameraTile, bool> StreamFilterForFlag;
        public static Func<CameraTile, string> StreamTextSelectorA;
        public static Func<CameraTile, bool> StreamFilterForFlagAlt;
        public static Func<CameraTile, string> StreamTextSelectorB;
        public static Func<TabItem, bool> TabItemFilterForMarker;
        public static Func<CameraGroup, string> NamedItemTextSelector;
        public static Func<DeviceInfo, bool> MarkerFilter;
        public static Func<CameraChannel, Guid> ItemGuidSelector;
        public static Func<CameraTile, Task> StreamStartTaskG;
        public static Func<string, float> TextToFloatSelector;
        public static Func<StackPanel, bool> StackPanelFilter;
        public static Func<Panel, IEnumerable<Button>> PanelButtonsSelector;
        public static Func<Button, bool> ButtonFilter;
        public static Func<CameraEntry, bool> StreamFilterForState;
        public static Func<CameraEntry, bool> StreamFilterForStateAlt;
        public static Func<CameraConfig, (CameraConfig, bool, string)> CameraFlagSelector;
        public static Func<(CameraConfig, DeviceAddOutcome, string), bool> AddOutcomeFilterForAdded;
        public static Func<(CameraConfig, DeviceAddOutcome, string), (CameraConfig, bool, string)> AddOutcomeFlagSelector;
        public static Func<CameraConfig, Guid> CameraGuidSelectorA;
        public static Func<CameraConfig, Guid> CameraGuidSelectorB;
        public static Func<string, string> TextNormalizerAlt;
        public static Func<string, bool> TextLengthFilterAlt;
        public static Func<DownloadItem, bool> BadgeFilter;
        public static Func<DownloadItem, int> BadgeIndexSelector;
        public static Func<TimeRange, bool> TimedItemFilter;
        public static Func<CameraSourceKey, string> ProbeJobTextSelector;
        public static Func<(CameraSourceKey, CancellationTokenSource), string> ProbeJobTextWithTokenSelector;
        public static Func<TimeRange, bool> TimedItemFilterAlt;
        public static Func<TimeRange, DateTimeOffset> TimedItemOffsetSelector;
        public static Func<DeviceTreeItem, Guid> TreeItemGuidSelectorAlt;
        public static Func<IGrouping<Guid, DeviceTreeItem>, (CameraConfig, int[])> GuidGroupToCameraSlotsAlt;
        public static Func<(CameraConfig, int[]), IEnumerable<(Guid, int)>> CameraSlotIdPairsSelector;
        public static Func<(CameraConfig, int[]), int> CameraSlotCountSelector;
        public static Func<IReadOnlyList<TimeRange>, IEnumerable<TimeRange>> TimedItemFlattener;
        public static Func<TimeRange, bool> TimedItemFilterB;
        public static Func<CameraTile, bool> StreamFilterForFlagB;
        public static Func<CameraTile, bool> StreamFilterForFlagC;
        public static Func<CameraTile, bool> StreamFilterForFlagD;
        public static Func<(DateTimeOffset, string), TimelineMarker> TimestampedNoteFactory;
        public static Func<TimelineMarker, DateTimeOffset> TimestampedNoteTimeSelector;
        public static Func<CameraTile, bool> StreamFilterForFlagE;
        public static Func<CameraTile, bool> StreamFilterForFlagF;
        public static Func<DeviceTreeItem, Guid> TreeItemGuidSelectorB;
        public static Func<(DateTime, DateTime)?, bool> OptionalRangeFilter;
        public static Func<(DateTime, DateTime)?, (DateTime, DateTime)> OptionalRangeSelector;
        public static Func<(DateTime, DateTime), DateTime> RangeStartSelector;
        public static Func<DeviceTreeItem, bool> PlaybackFilter;
        public static Func<DeviceTreeItem, IEnumerable<DeviceTreeItem>> TreeItemChildrenSelector;
        public static Func<DeviceTreeItem, IEnumerable<DeviceTreeItem>> TreeItemChildrenSelectorAlt;
        public static Func<DeviceTreeItem, bool> TreeItemFilterL;
        public static Func<DeviceTreeItem, bool> TreeItemFilterM;
        public static Func<CameraTile, Task> StreamStartTaskH;
        public static Func<CameraTile, bool> StreamFilterForFlagG;
        public static Func<DeviceTreeItem, bool> TreeItemFilterN;
        public static Func<DeviceTreeItem, bool> TreeItemFilterO;
        public static Func<(CameraTile, PlaybackItem), bool> ActivityRecordFilterA;
        public static Func<CameraTile, bool> StreamFilterForFlagH;
        public static Func<(CameraTile, PlaybackItem), bool> ActivityRecordFilterB;
        public static Func<(CameraTile, PlaybackItem), CameraTile> ActivityRecordStreamSelector;
        public static Func<(CameraTile, PlaybackItem), bool> ActivityRecordFilterC;
        public static Func<(CameraTile, PlaybackItem), (long, bool)> ActivityRecordTickSelector;
        public static Func<(CameraTile, PlaybackItem), CameraTile> ActivityRecordStreamSelectorAlt;
        public static Func<CameraTile, bool> StreamFilterForFlagI;
        public static Func<CameraTile, bool> StreamFilterForFlagJ;
        public static Func<CameraTile, bool> StreamFilterForFlagK;
        public static Func<CameraTile, bool> StreamFilterForFlagL;
        public static Func<CameraTile, bool> StreamFilterForFlagM;
        public static Func<CameraTile, bool> StreamFilterForFlagN;
        public static Func<DeviceTreeItem, bool> TreeItemFilterP;
        public static Func<DeviceTreeItem, bool> TreeItemFilterQ;
        public static Func<DeviceTreeItem, bool> TreeItemFilterR;
        public static Func<CameraTile, bool> StreamFilterForFlagO;
        public static Func<CameraTile, long> StreamTickSelector;
        public static Func<CameraTile, long> StreamTickSelectorAlt;

        /// <summary>
        /// Created once when the type initializes. The methods below keep no per-instance state, so
        /// binding them all to this single object gives the same results as binding them to any
        /// other instance.
        /// </summary>
        public static readonly DelegateCache2 Instance = new DelegateCache2();

        /// <summary>
        /// True for an item the user marked in the management view. IsManagementItemSelected,
        /// IsSelectedForRemoval and IsManagementChecked test the same flag.
        /// </summary>
        internal bool IsSelectedForManagement(DeviceTreeItem da) {
            return da.IsManagementSelected;
        }

        internal bool IsManagementItemSelected(DeviceTreeItem da) {
            return da.IsManagementSelected;
        }

        internal bool CanPlayItem(DeviceTreeItem da) {
            return da.CanPlay;
        }

        internal bool IsTabWithDefaultTag(TabItem da) {
            // With a string Tag, object.Equals makes this an ordinal text comparison against the
            // table entry; a null Tag matches only a null entry.
            return object.Equals(da.Tag, StringTable.StringAt1136());
        }

        internal bool IsPlaybackFeed(CameraTile da) {
            // Both flags must hold: a device playback tile that has no video yet is left out.
            return da.IsDevicePlayback && da.HasVideo;
        }

        internal bool IsChannelItem(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal bool IsChannelEntry2(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal (int, string) ToChannelKey(DeviceTreeItem da) {
            // The key pairs the channel number worked out by MainWindow.GetChannelNumber with the
            // item's name. ValueTuple equality and ordering compare item by item, so two items
            // with the same number are told apart only by name.
            return (MainWindow.GetChannelNumber(da), da.Name);
        }

        /// <summary>
        /// Returns the tile's DisconnectAsync task without awaiting it. The caller must await or
        /// observe the task, or its completion and any fault go unseen.
        /// </summary>
        internal Task IsNotSuffixed(CameraTile da) {
            return da.DisconnectAsync();
        }

        internal void DisposeLibVlcOnSuccess(Task<LibVLC> da) {
            // Only a task that completed successfully has a Result to dispose. Reading Result on a
            // faulted or cancelled task would throw, so in those cases nothing is disposed,
            // because no LibVLC instance was produced.
            if (da.IsCompletedSuccessfully) {
                da.Result.Dispose();
            }
        }

        internal bool IsTalking(CameraTile da) {
            return da.Talking;
        }

        internal string BuildCameraPath(CameraConfig da) {
            // Puts table text on both sides of the camera name. A null Name joins as empty text,
            // because C# string concatenation treats null as empty.
            return StringTable.StringAt5629() + da.Name + StringTable.StringAt1221();
        }

        internal bool IsRecordingTile(CameraTile da) {
            return da.IsRecording;
        }

        internal string BuildPathFromRoot(string da) {
            // Adds the fixed table prefix in front of the given text. BuildCameraLabelWithPrefix
            // and BuildCameraDisplay use the same prefix in front of a camera name.
            return StringTable.StringAt30() + da;
        }

        internal bool IsChannelTile(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal bool IsConfiguredChannel(DeviceTreeItem da) {
            // A channel item counts only once it is also configured. An unconfigured channel or a
            // configured non-channel node returns false.
            return da.IsChannel && da.IsConfigured;
        }

        internal bool IsSlotConfigured(ChannelInfo da) {
            return da.Configured;
        }

        internal int GetSlotNumber(ChannelInfo da) {
            return da.Number;
        }

        internal bool IsChannelRow(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal string BuildCameraLabel(CameraConfig da) {
            // Builds the same text as BuildCameraPath: table text, then the name, then the closing
            // table text.
            return StringTable.StringAt5629() + da.Name + StringTable.StringAt1221();
        }

        internal Task RunVideoLoad(CameraTile da) {
            // Hands back the tile's ClearAsync task unawaited. StartStreamTaskAlt and
            // StartStreamTaskB return the same call.
            return da.ClearAsync();
        }

        internal bool CreateBookmark((CameraConfig, DeviceAddOutcome, string) result) {
            // Short-circuit keeps Item1 from being read unless the outcome is Added, so a null
            // config paired with Invalid, Duplicate or Failed does not throw here.
            return result.Item2 == DeviceAddOutcome.Added && AccessCheck.IsGuidRestricted(result.Item1.Id);
        }

        internal bool GetPairSecond((CameraConfig, DeviceAddOutcome, string) result) {
            return result.Item2 == DeviceAddOutcome.Invalid;
        }

        internal string FormatOutcomeMessage((CameraConfig, DeviceAddOutcome, string) result) {
            // Joins the camera name, a table separator and the outcome text in Item3. Item1 must
            // be non-null, or reading Name throws.
            return result.Item1.Name + StringTable.StringAt297() + result.Item3;
        }

        internal bool IsSelectedForRemoval(DeviceTreeItem da) {
            return da.IsManagementSelected;
        }

        internal bool IsNotBlank2(string da) {
            // Null, empty and whitespace-only strings all fail. IsNonBlankText applies the same
            // test.
            return !string.IsNullOrWhiteSpace(da);
        }

        internal bool IsStateKnown(ChannelInfo da) {
            return da.StateKnown;
        }

        internal bool IsSlotOnline(ChannelInfo da) {
            return da.Online;
        }

        internal bool IsSlotReachable(ChannelInfo da) {
            // Reads Online, the same flag as IsSlotOnline and IsSlotLive.
            return da.Online;
        }

        internal int GetBorderSlotNumber(Border da) {
            // Casts the Border's Tag to ChannelInfo, which throws if the Tag is null or of another
            // type. Only Borders built with a ChannelInfo Tag may be passed in.
            return ((ChannelInfo)da.Tag).Number;
        }

        internal object GetBorderSlotTag(Border da) {
            // Returns the slot number boxed as object, not the ChannelInfo itself, so callers that
            // compare against it match on the number.
            return ((ChannelInfo)da.Tag).Number;
        }

        internal bool IsTabMatch(TabItem da) {
            return object.Equals(da.Tag, StringTable.StringAt4682());
        }

        internal bool CreateBookmark((string, bool, string) result) {
            // In this tuple shape Item2 is the success flag, so this overload selects failures and
            // GetPairSecond selects successes.
            return !result.Item2;
        }

        internal bool GetPairSecond((string, bool, string) result) {
            return result.Item2;
        }

        internal Guid GetCameraId(DeviceTreeItem da) {
            // Reads Id through Camera, so an item with no camera throws. GetCameraIdForSort,
            // GetCameraIdForFilter, GetItemCameraKey and GetItemCameraId all do the same.
            return da.Camera.Id;
        }

        internal Guid GetCameraIdForSort(DeviceTreeItem da) {
            return da.Camera.Id;
        }

        internal Guid GetCameraIdForFilter(DeviceTreeItem da) {
            return da.Camera.Id;
        }

        internal string GetPassword(CameraConfig da) {
            return da.Password;
        }

        internal bool HasText(string da) {
            // Checks only length, so " " passes here but fails IsNotBlank2, and a null string
            // throws.
            return da.Length > 0;
        }

        internal bool IsTabWithPlainTag(TabItem da) {
            return object.Equals(da.Tag, StringTable.StringAt1563());
        }

        internal bool IsTabWithRootTag(TabItem da) {
            return object.Equals(da.Tag, StringTable.StringAt1849());
        }

        internal string BuildCameraLabelWithPrefix(CameraConfig da) {
            // Prefix plus name, with no closing text, unlike BuildCameraLabel.
            return StringTable.StringAt30() + da.Name;
        }

        internal Guid GetCameraGuid(CameraConfig da) {
            return da.Id;
        }

        internal Task ProbeCameraAsync(CameraConfig da, CancellationToken db) {
            // Forwards the camera and the cancellation token to CameraSyncHelper.SyncConfigAsync
            // and returns that task unawaited.
            return CameraSyncHelper.SyncConfigAsync(da, db);
        }

        internal string BuildCameraDisplay(CameraConfig da) {
            return StringTable.StringAt30() + da.Name;
        }

        internal Task ProbeCameraLive(CameraConfig da, CancellationToken db) {
            // Same pattern as ProbeCameraAsync, but forwards to CameraSyncHelper.ReconnectAsync.
            return CameraSyncHelper.ReconnectAsync(da, db);
        }

        internal bool FormatOutcomeMessage((string, bool, string) result) {
            // This overload returns the success flag of a (name, succeeded, message) result.
            return result.Item2;
        }

        internal TextBlock BuildOutcomeSummary((string, bool, string) result) {
            // The TextBlock is a WPF DispatcherObject tied to the thread that creates it, so build
            // it on the UI thread that will show it.
            TextBlock block = new TextBlock();
            // The text is a status word picked by the success flag, a separator, the name, a
            // second separator and the message. For example, a successful result takes the first
            // status word and puts the name before the message.
            block.Text = $"{(result.Item2 ? StringTable.StringAt1907() : StringTable.StringAt1905())}{StringTable.StringAt132()}{result.Item1}{StringTable.StringAt1398()}{result.Item3}";
            // Wrapping lets a long message flow over several lines rather than being clipped.
            block.TextWrapping = TextWrapping.Wrap;
            block.Margin = new Thickness(0d, 2d, 0d, 2d);
            // SetResourceReference binds the foreground to a resource key rather than copying a
            // brush, so the colour follows later changes to that resource. The key also depends on
            // success.
            block.SetResourceReference(TextBlock.ForegroundProperty, result.Item2 ? StringTable.StringAt277() : StringTable.StringAt278());
            return block;
        }

        internal bool IsPlainTransport(CameraConfig da) {
            // True only for the Onvif transport; every other transport value gives false.
            return da.Transport == CameraTransport.Onvif;
        }

        internal CameraConfig GetChannelItemCamera(DeviceTreeItem da) {
            return da.Camera;
        }

        internal IReadOnlyList<object> BuildCameraRowValues(CameraConfig da) {
            // Builds nine row cells in a fixed order: name, transport label, resolved host, SDK
            // port, HTTP port, username, password, device URL and RTSP URL. For Rtsp transport the
            // SDK port cell is null; otherwise the port is boxed.
            return new ArraySequence<object>(new object[] { da.Name, DeviceTreeItem.TransportLabel(da.Transport), DeviceTreeItem.ResolveHost(da), da.Transport == CameraTransport.Rtsp ? null : (object)da.SdkPort, da.HttpPort, da.Username, da.Password, da.DeviceUrl, da.RtspUrl });
        }

        internal CameraConfig CloneCameraWithNewId(CameraConfig da) {
            // The with expression makes a shallow record copy, so reference-type members are
            // shared with the source. Only Id is replaced, with a fresh Guid, so the copy does not
            // share the original's identity.
            CameraConfig copy = da with { Id = Guid.NewGuid() };
            return copy;
        }

        internal (string, bool, string) BuildOutcomeSummary((CameraConfig, DeviceAddOutcome, string) result) {
            string name = result.Item1.Name;
            // The flag is true only for Added. Duplicate, Invalid and Failed all report false,
            // whatever their message.
            bool added = result.Item2 == DeviceAddOutcome.Added;
            string message;
            switch (result.Item2) {
            case DeviceAddOutcome.Added:
                // For an added camera, the message depends on AccessCheck. An unrestricted Id gets
                // plain table text; a restricted one gets text that includes
                // LicenseGate.CameraLimit.
                message = !AccessCheck.IsGuidRestricted(result.Item1.Id)
                    ? StringTable.StringAt5630()
                    : $"{StringTable.StringAt5631()}{LicenseGate.CameraLimit}{StringTable.StringAt5632()}";
                break;
            case DeviceAddOutcome.Duplicate:
                // Duplicate wraps Item3 in table text. For example, (cfg named "Lobby", Duplicate,
                // "X") becomes ("Lobby", false, prefix + "X" + suffix).
                message = StringTable.StringAt5633() + result.Item3 + StringTable.StringAt301();
                break;
            default:
                // Invalid and Failed both land here: a table prefix followed by the outcome text
                // in Item3.
                message = StringTable.StringAt5634() + result.Item3;
                break;
            }
            // The tuple has the (string, bool, string) shape that the TextBlock-building overload
            // and the success and failure filters take.
            return (name, added, message);
        }

        internal bool GetName((CameraConfig, DeviceAddOutcome, string) result) {
            // Despite its return type, this returns whether the outcome is Added, the same test as
            // the first half of CreateBookmark on this tuple shape.
            return result.Item2 == DeviceAddOutcome.Added;
        }

        internal CameraConfig GetCameraOfItem(DeviceTreeItem da) {
            return da.Camera;
        }

        internal bool HasNoId(CameraConfig da) {
            // Returns the inverse of AccessCheck.IsGuidRestricted for the camera's Id: true when
            // the Id is not restricted.
            return !AccessCheck.IsGuidRestricted(da.Id);
        }

        internal object BuildHealthRow(ProblemDetail da) {
            // Returns a boxed ValueTuple of device id and problem, usable as a generic row object.
            return (da.DeviceId, da.Problem);
        }

        internal DateTime? GetCheckedAt(DeviceStatus da) {
            return da.CheckedAt;
        }

        internal Guid GetHealthDeviceId(ProblemDetail da) {
            return da.DeviceId;
        }

        internal CameraConfig GetCameraOfTreeItem(DeviceTreeItem da) {
            return da.Camera;
        }

        internal bool IsTabVisibleAndEnabled(TabItem da) {
            // A tab that is Hidden or Collapsed, or visible but disabled, is excluded.
            return da.Visibility == Visibility.Visible && da.IsEnabled;
        }

        internal bool AlwaysTrue(int da) {
            // Ignores its argument; AlwaysFalse is the matching constant predicate.
            return true;
        }

        internal bool AlwaysFalse(int da) {
            return false;
        }

        internal CameraChannel CreateBookmark((CameraChannel, int) item) {
            // Drops the index from a (channel, index) pair. GetPairSecond on the same shape keeps
            // only the index.
            return item.Item1;
        }

        internal int GetPairSecond((CameraChannel, int) item) {
            return item.Item2;
        }

        internal (CameraTile, int) PairStreamWithIndex(CameraTile da, int db) {
            // Its shape matches the indexed Select overload, pairing each tile with its position
            // in the source sequence. PairPendingWithIndex and PairComboItemWithIndex do the same
            // for their types.
            return (da, db);
        }

        internal bool CreateBookmark((CameraChannel, int, CameraConfig) x) {
            // True when the third item holds a camera config, so channels with no config attached
            // are filtered out.
            return x.Item3 is not null;
        }

        internal bool IsChannelLeaf(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal PageItem CreateBookmark((PageItem, int) item) {
            // Both overloads on this pair shape return Item1, so the index is dropped in either
            // case.
            return item.Item1;
        }

        internal PageItem GetPairSecond((PageItem, int) item) {
            return item.Item1;
        }

        internal Task RunVideoAsync(CameraTile da) {
            // Returns RefreshStreamAsync unawaited. RunStreamTaskAlt makes the same call.
            return da.RefreshStreamAsync();
        }

        internal (PageItem, int) PairPendingWithIndex(PageItem da, int db) {
            return (da, db);
        }

        internal CameraSnapshot ToCameraSnapshot(PageItem da) {
            // A null page item yields a null snapshot instead of throwing. Otherwise Camera must
            // be set, because its Id is read.
            if (da is not null) {
                return new CameraSnapshot(da.Camera.Id, da.Token, da.Name, da.AutoQuality);
            }
            return null;
        }

        internal bool HasPendingCamera(PageItem da) {
            // The null check that pairs with ToCameraSnapshot: it keeps or drops the entries for
            // which that method would return null.
            return da is not null;
        }

        internal bool HasTrimmedText(string da) {
            // Trims before measuring, so "  a " counts (length 1 after trimming) and "   " does
            // not. A null string throws.
            return da.Trim().Length > 0;
        }

        internal string TrimText(string da) {
            // Returns the trimmed text. It is applied as a separate step from HasTrimmedText, so
            // the text is trimmed in each call.
            return da.Trim();
        }

        internal ChannelAssignWindow.ChannelTarget BuildDeviceSlot(CameraConfig da) {
            // The first argument is table text followed by the camera name, and the third is the
            // host from DeviceTreeItem.ResolveHost. The camera itself goes fourth, followed by
            // null and 0.
            return new ChannelAssignWindow.ChannelTarget(StringTable.StringAt5635() + da.Name, StringTable.StringAt2(), DeviceTreeItem.ResolveHost(da), da, null, 0);
        }

        internal string GetSlotDevice(ChannelAssignWindow.ChannelTarget da) {
            return da.Device;
        }

        internal int GetSlotIndex(ChannelAssignWindow.ChannelTarget da) {
            return da.Slot;
        }

        internal string PassThroughText(string da) {
            // Returns its argument unchanged, as an identity selector.
            return da;
        }

        internal bool IsWindowActive(Window da) {
            return da.IsActive;
        }

        internal bool HasProbeEntry(ChannelAssignWindow.ChannelRow da) {
            // True when the row's target carries an entry. HasProbeRecorder does the same test for
            // a recorder.
            return da.Target.Entry is not null;
        }

        internal bool HasProbeRecorder(ChannelAssignWindow.ChannelRow da) {
            return da.Target.Recorder is not null;
        }

        internal Guid GetProbeRecorderId(ChannelAssignWindow.ChannelRow da) {
            // Reads the recorder's Id directly, so a row must first pass HasProbeRecorder or this
            // throws.
            return da.Target.Recorder.Id;
        }

        internal bool IsProbeNotFailed(ChannelAssignWindow.ChannelRow da) {
            // True unless the result text starts with one of the two marks, so rows with other
            // text, and rows with empty text, count as not finished. For example "✓ ok" gives
            // false, while "" gives true. A null Result throws.
            return !da.Result.StartsWith('✓') && !da.Result.StartsWith('✕');
        }

        internal bool IsStreamRecording(CameraTile da) {
            // IsStreamActivelyRecording, IsStreamCapturing, IsStreamLogging and IsRecordingActive
            // all read the same IsRecording flag.
            return da.IsRecording;
        }

        internal bool IsStreamActivelyRecording(CameraTile da) {
            return da.IsRecording;
        }

        internal string BuildDataRootPath() {
            // The data subfolder is passed only when the feature flag is on; otherwise null is
            // passed and BackupToFolder receives no subfolder. The current local time is also
            // passed to the builder.
            return global::Devices.BackupFiles.BackupToFolder(App.DataRoot, FeatureFlags.IsEnabled ? StoragePaths.Data : null, DateTime.Now);
        }

        internal bool IsNonBlankText(string da) {
            return !string.IsNullOrWhiteSpace(da);
        }

        internal bool IsTabWithAtvTag(TabItem da) {
            return object.Equals(da.Tag, StringTable.StringAt4774());
        }

        internal LibVLC CreateLibVlc() {
            // LibVLCSharp requires Core.Initialize to load the native libraries before any LibVLC
            // is constructed.
            LibVLCSharp.Shared.Core.Initialize();
            // Picks one of two mode strings from EnvironmentSetup.Wanted. The choice is added to
            // the last option passed below.
            string mode = EnvironmentSetup.Wanted ? StringTable.StringAt1102() : StringTable.StringAt3709();
            // Four option strings are passed. The returned instance is IDisposable and belongs to
            // the caller, who must dispose it.
            LibVLC libVlc = new LibVLC(new string[] { StringTable.StringAt5636(), StringTable.StringAt4567(), StringTable.StringAt4568(), StringTable.StringAt4569() + mode });
            int delay;
            // An optional delay read from an environment variable, in milliseconds. A missing
            // value, non-numeric text, zero or a negative number skips it, while "250" blocks the
            // calling thread for 250 ms before the trace entry is written.
            if (int.TryParse(Environment.GetEnvironmentVariable(StringTable.StringAt5637()), out delay) && delay > 0) {
                Thread.Sleep(delay);
            }
            TraceLog.Write(StringTable.StringAt5638());
            return libVlc;
        }

        internal bool IsStreamCapturing(CameraTile da) {
            return da.IsRecording;
        }

        internal bool IsStreamLogging(CameraTile da) {
            return da.IsRecording;
        }

        internal bool IsTabWithKeyTag(TabItem da) {
            // The type pattern makes a null or non-string Tag fail before the string comparison
            // runs.
            return da.Tag is string tag && tag == StringTable.StringAt3785();
        }

        internal void SetDragEffects(object da, DragEventArgs db) {
            // Tree items dragged in are copied and camera tiles are moved; anything else is
            // refused. Tree items are checked first, so data that offers both formats gets Copy.
            db.Effects = db.Data.GetDataPresent(typeof(DeviceTreeItem))
                ? DragDropEffects.Copy
                : db.Data.GetDataPresent(typeof(CameraTile)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        internal (ComboBoxItem, int) PairComboItemWithIndex(ComboBoxItem da, int db) {
            return (da, db);
        }

        internal bool IsStreamVisible(CameraTile da) {
            // Reads WPF IsVisible, which is false whenever the tile or any of its parents is not
            // shown.
            return da.IsVisible;
        }

        internal bool IsRecordingActive(CameraTile da) {
            return da.IsRecording;
        }

        internal string GetStreamDisplayName(CameraTile da) {
            return da.DisplayName;
        }

        internal Task StartStreamTaskAlt(CameraTile da) {
            return da.ClearAsync();
        }

        internal Task StartStreamTaskB(CameraTile da) {
            return da.ClearAsync();
        }

        internal bool IsManagementChecked(DeviceTreeItem da) {
            return da.IsManagementSelected;
        }

        internal Guid GetItemCameraKey(DeviceTreeItem da) {
            return da.Camera.Id;
        }

        internal Guid GetItemCameraId(DeviceTreeItem da) {
            return da.Camera.Id;
        }

        internal object GetCameraIdAsObject(DeviceTreeItem da) {
            // Returns the camera Id boxed as object. As with the other Id selectors, an item with
            // no camera throws.
            return da.Camera.Id;
        }

        internal bool HasAjcPrefixToken(CameraProfile da) {
            // An ordinal, case-sensitive prefix test on the profile token; a null Token throws.
            return da.Token.StartsWith(StringTable.StringAt3697(), StringComparison.Ordinal);
        }

        internal bool HasChannelWithoutPrefix(CameraProfile da) {
            // Both conditions are needed: the channel must be positive and the token must lack the
            // prefix. A channel of 0 is excluded even without the prefix.
            return da.Channel > 0 && !da.Token.StartsWith(StringTable.StringAt3697(), StringComparison.Ordinal);
        }

        internal int GetProfileChannel(CameraProfile da) {
            return da.Channel;
        }

        internal int BuildCameraChannels(IGrouping<int, CameraProfile> da) {
            // Returns the group's channel key, not its size.
            return da.Key;
        }

        internal int BuildCameraChannels(IGrouping<string, string> da) {
            // This overload counts the strings in the group; for example, a group holding "a", "a"
            // and "a" gives 3.
            return da.Count();
        }

        internal long GetPixelArea(CameraProfile da) {
            // The cast to long comes before multiplying, so large sizes don't overflow int. For
            // example, 50000 × 50000 = 2,500,000,000, which exceeds int.MaxValue but fits in long.
            return (long)da.Width * da.Height;
        }

        internal bool HasSuffixToken(CameraProfile da) {
            // An ordinal suffix test. HasPrefixAndSuffixToken needs both this suffix and the
            // prefix from HasAjcPrefixToken.
            return da.Token.EndsWith(StringTable.StringAt3710(), StringComparison.Ordinal);
        }

        internal int GetSlotNumberForSort(ChannelInfo da) {
            return da.Number;
        }

        internal bool IsChannelNode(DeviceTreeItem da) {
            return da.IsChannel;
        }

        internal bool HasPrefixAndSuffixToken(CameraProfile da) {
            return da.Token.StartsWith(StringTable.StringAt3697(), StringComparison.Ordinal) && da.Token.EndsWith(StringTable.StringAt3710(), StringComparison.Ordinal);
        }

        internal bool IsSlotStateKnown(ChannelInfo da) {
            return da.StateKnown;
        }

        internal bool IsSlotLive(ChannelInfo da) {
            return da.Online;
        }

        internal ChannelInfo CreateSlot(int da) {
            // The label is table text followed by the number as decimal text; for example, 3 gives
            // the prefix followed by "3". All three flags are passed as true.
            return new ChannelInfo(da, StringTable.StringAt3006() + da, true, true, true);
        }

        internal Task RunStreamTaskAlt(CameraTile da) {
            return da.RefreshStreamAsync();
        }

        internal bool IsPlaceholderItem(DeviceTreeItem da) {
            return da.IsPlaceholder;
        }

        internal bool HasLiveDescendant(DeviceTreeItem da) {
            if (!da.IsLiveSelected) {
                // If the item itself is not live-selected, this recurses into its children through
                // the cached delegate. Any stops at the first match. A leaf that is not selected
                // returns false, because Any on no children is false. Children must not be null.
                // ??= is not atomic, so two threads calling first may each store a delegate to the
                // same method.
                return da.Children.Any(ChannelItemLiveFilter ??= Instance.IsLiveSelectedItem);
            }
            return true;
        }

        internal bool IsLiveSelectedItem(DeviceTreeItem da) {
            // Forms a mutual recursion with HasLiveDescendant, so each tree level adds two call
            // frames. For example, a root that is not selected, with an unselected child and a
            // selected grandchild, returns true.
            return HasLiveDescendant(da);
        }

        internal Guid GetDeviceId(CameraConfig da) {
            return da.Id;
        }

        internal Guid GetCameraIdOf(CameraChannel da) {
            return da.CameraId;
        }

        internal bool HasRange((DateTime, DateTime)? da) {
            // Use as a filter before GetRange, because reading Value on an empty nullable throws
            // InvalidOperationException.
            return da.HasValue;
        }

        internal (DateTime, DateTime) GetRange((DateTime, DateTime)? da) {
            return da.Value;
        }

        internal DateTime CreateBookmark((DateTime, DateTime) da) {
            // Returns the first item of the range, its start.
            return da.Item1;
        }

        internal DateTimeOffset GetBookmarkTime(TimelineMarker da) {
            return da.At;
        }

        /// <summary>
        /// One entry per camera: the camera of the group's first item and the distinct channel
        /// numbers of all its items.
        /// </summary>
        internal (CameraConfig, int[]) BuildChannelTuple(IGrouping<Guid, DeviceTreeItem> da) {
            // GroupBy never yields an empty group, so First() always has an item. For example,
            // items on channels 2, 2 and 5 give [2, 5].
            return (da.First().Camera, da.Select(MainWindow.GetChannelNumber).Distinct().ToArray());
        }

        internal IEnumerable<(Guid, int)> GetPairSecond((CameraConfig, int[]) da) {
            // Pairs the camera's Id with each of its channels, lazily when enumerated. For
            // example, (cam, [1, 4]) gives (Id, 1) and (Id, 4).
            return da.Item2.Select(channel => (da.Item1.Id, channel));
        }

        internal int FormatOutcomeMessage((CameraConfig, int[]) da) {
            // Counts the distinct channels that BuildChannelTuple collected for the camera.
            return da.Item2.Length;
        }

        internal IEnumerable<TimeRange> AsEnumerable(IReadOnlyList<TimeRange> da) {
            // Returns the same list object typed as IEnumerable, without copying it.
            return da;
        }

        internal bool IsLongEnough(TimeRange da) {
            // The boundary is inclusive: a range of exactly one second passes, 999 ms fails, and a
            // range whose End is before its Start fails.
            return da.End - da.Start >= TimeSpan.FromSeconds(1);
        }

        /// <summary>
        /// A configured live tile that plays, or runs its picture through an SDK worker; device
        /// playback tiles are left out.
        /// </summary>
        internal bool IsActivePlaying(CameraTile da) {
            // Having a nonzero SdkWorkerId is enough even when IsPlaying is false. A tile with no
            // Config is excluded before any other flag is read.
            return da.Config != null && !da.IsDevicePlayback && (da.IsPlaying || da.SdkWorkerId != 0);
        }

        internal string GetRecordingPath(CameraTile da) {
            // GetRecordingFile returns the same RecordingFile value.
            return da.RecordingFile;
        }

        internal string GetRecordingFile(CameraTile da) {
            return da.RecordingFile;
        }

        internal bool IsKeyMatch(DeviceInfo da) {
            // For a string Key, == is an ordinal comparison with the value AddCameraPermission
            // returns.
            return da.Key == StringTable.AddCameraPermission();
        }
    }
}
