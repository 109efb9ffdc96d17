/*
 * Small handler and matcher objects that hold state for the camera window's event callbacks and
 * LINQ predicates, such as the owner window, a settings panel or a target slot. Camera selection
 * goes through the owner. While any editor section is busy, the chosen index is parked as a
 * pending selection and mirrored to every combo box instead of switching at once. The preview
 * controller shares one Version counter, so a slow image load whose version is no longer current
 * is dropped rather than shown. The matchers compare devices, channels, tabs, ports and panels
 * against a stored value and are handed to Any, All or FirstOrDefault.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Charting;
using App.Copying;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Support;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    private sealed partial class EditorPanelAdapter
    {
        /// <summary>
        /// Connects through the owner first and then asks the resulting probe for capabilities,
        /// passing force through unchanged; the token covers both awaits.
        /// </summary>
        internal async Task<KeyedItem> ResolveAsync(bool force, CancellationToken token)
        {
            var probe = await this.Owner.ConnectAsync(token);

            return await probe.GetCapabilitiesAsync(force, token);
        }
    }

    private sealed class SelectionHandler
    {
        public ComboBox Selector;

        public EditorPanelAdapter Context;

        public SelectionHandler()
        {
        }

        internal async void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-int selected value is ignored.
            if (this.Selector.SelectedValue is not int index)
            {
                return;
            }

            // Re-choosing the current camera clears any parked selection, so a later pending
            // switch does not move away from it.
            if (index == this.Context.Owner.cameraIndex)
            {
                this.Context.Owner.pendingSelection = null;

                return;
            }

            // The predicate delegate is created once and cached in a static field through ??=, so
            // later selection changes reuse it.
            if (this.Context.Owner.sections.Any(DelegateCache.IsBusyEditor ??= DelegateCache.Instance.IsEditorBusy))
            {
                this.Context.Owner.pendingSelection = index;
                // All selectors keep showing the requested index while the switch waits for the
                // busy editors.
                foreach (var comboBox in this.Context.Owner.comboBoxes)
                {
                    comboBox.SelectedValue = index;
                }

                return;
            }

            await this.Context.Owner.SelectIndexAsync(index);
        }
    }

    private sealed class ResourceToggleHandler
    {
        public string ResourceKey;

        public SettingsPanel Item;

        public EditorPanelAdapter Context;

        public ResourceToggleHandler()
        {
        }

        internal int GetIndex() => Context.Owner.FindEditorIndex(ResourceKey);

        /// <summary>
        /// The panel's support flag is copied into the owner's resourceSupport map under its
        /// resource, and visibility is then refreshed. This is skipped while the panel is busy or
        /// its support is still unknown (null), so an unknown result never overwrites an earlier
        /// true or false.
        /// </summary>
        internal void ApplySupport()
        {
            if (Item.Busy)
            {
                return;
            }

            if (!Item.Supported.HasValue)
            {
                return;
            }

            var supported = Item.Supported.GetValueOrDefault();
            Context.Owner.resourceSupport[Item.Resource] = supported;
            Context.Owner.RefreshVisibility();
        }
    }

    private sealed class SupportedItemHolder
    {
        public SettingsPanel Item;

        public EditorPanelAdapter Context;

        public SupportedItemHolder()
        {
        }
    }

    private sealed class ConfirmDialogHandler
    {
        public string Message;

        public EditorPanelAdapter Context;

        public ConfirmDialogHandler()
        {
        }

        /// <summary>
        /// Shows a Yes/No warning with No as the default; the result is true only for Yes, so No or
        /// any other result gives false.
        /// </summary>
        internal bool Confirm(string title, string primaryText, string secondaryText) => MessageDialog.Show(this.Context.Owner.DialogOwner, title, Message,
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, primaryText, secondaryText, null) == MessageBoxResult.Yes;
    }

    private sealed class PreviewPanelController
    {
        public MainWindow2 Context;

        public double ImageWidth;

        public StackPanel Panel;

        public TextBlock[] Labels;

        public Image FirstImage;

        public Image SecondImage;

        public SettingsPanel Item;

        public int Version;

        /// <summary>
        /// Per-camera key built from id, transport and camera index, under which the preview's
        /// height-to-width ratio is stored.
        /// </summary>
        internal string BuildSourceKey() => BindingHelper.PageKey(Context.camera.Id, Context.camera.Transport,
            $"{StringTable.amR()}{Context.cameraIndex}");

        /// <summary>
        /// Height is the width times the stored ratio, with 0.5625 when none is saved, rounded; for
        /// example a width of 320 gives 180.
        /// </summary>
        internal double ComputeHeight() => Math.Round(ImageWidth * BindingHelper.Load<double?>(this.BuildSourceKey()).GetValueOrDefault(0.5625));

        internal Image CreateImage() => new()
        {
            Width = ImageWidth,
            Height = this.ComputeHeight(),
            Stretch = Stretch.Uniform
        };

        /// <summary>
        /// Per-camera key under which the preview panel's visibility is persisted.
        /// </summary>
        internal string BuildKey() => BindingHelper.PageKey(Context.camera.Id, Context.camera.Transport,
            $"{StringTable.amr()}{Context.cameraIndex}");

        /// <summary>
        /// Each image is described as width and height when it has a source, or by a placeholder
        /// when it does not; a hidden panel yields a fixed string instead.
        /// </summary>
        internal string BuildCaption()
        {
            if (Panel.Visibility == Visibility.Visible)
            {
                var firstSize = FirstImage.Source != null
                    ? $"{FirstImage.Width.ToString(StringTable.dT())}{StringTable.aJW()}{FirstImage.Height.ToString(StringTable.dT())}"
                    : StringTable.amS();
                var secondSize = SecondImage.Source != null
                    ? $"{SecondImage.Width.ToString(StringTable.dT())}{StringTable.aJW()}{SecondImage.Height.ToString(StringTable.dT())}"
                    : StringTable.amS();

                return $"{Labels[0].Text}{StringTable.StringAt297()}{firstSize}{StringTable.Mg()}{Labels[1].Text}{StringTable.StringAt297()}{secondSize}";
            }

            return StringTable.ams();
        }

        internal void ShowPicture(Image image, ImageSource picture)
        {
            image.Source = picture;
            image.Opacity = 1d;

            // Only bitmaps with positive pixel sizes update the stored ratio, which also keeps the
            // division below from dividing by zero. Other sources are still shown.
            if (picture is not BitmapSource
            {
                PixelHeight: > 0,
                PixelWidth: > 0
            } bitmap)
            {
                return;
            }

            // For example, 1080 over 1920 stores 0.5625. Both images are then resized together so
            // they stay the same height.
            BindingHelper.Save(this.BuildSourceKey(), bitmap.PixelHeight / (double)bitmap.PixelWidth);
            FirstImage.Height = SecondImage.Height = this.ComputeHeight();
        }

        internal async void Refresh()
        {
            // The preview is shown only when support is known to be true and a document is loaded.
            // A null support value counts as unsupported.
            var visible = this.Item.Supported.GetValueOrDefault()
                && this.Item.LoadedDocument;

            Panel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            BindingHelper.Save(this.BuildKey(), visible);

            // Taking a new version makes any load already in flight, here or in the other load
            // methods, discard its result.
            var version = ++Version;
            // Dims the first image while loading; ShowPicture restores full opacity.
            FirstImage.Opacity = .4;
            SecondImage.Source = null;
            Labels[0].Text = StringTable.fG();
            FirstImage.Height = SecondImage.Height = this.ComputeHeight();

            if (!visible)
            {
                FirstImage.Source = null;

                return;
            }

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                Context.cancellation.Token);

            // Limits the load to 15 seconds on top of the window-wide cancellation.
            linked.CancelAfter(TimeSpan.FromSeconds(15));

            var picture = await Context.LoadImageAsync(linked.Token);

            // The picture is applied only if no newer refresh or load started during the await.
            if (version == Version)
            {
                this.ShowPicture(FirstImage, picture);
            }
        }

        /// <summary>
        /// Same versioning as Refresh, but with the caller's token, no timeout and a different
        /// status label, and it can be awaited.
        /// </summary>
        internal async Task LoadPictureAsync(CancellationToken token)
        {
            var version = ++Version;
            SecondImage.Source = null;
            FirstImage.Opacity = .4;
            Labels[0].Text = StringTable.BBH();

            var picture = await Context.LoadImageAsync(token);

            if (version == Version)
            {
                this.ShowPicture(FirstImage, picture);
            }
        }

        internal async void ReloadPreviews()
        {
            // The current version is captured without incrementing it, so any Refresh or
            // LoadPictureAsync started during the one-second wait or the load wins. The result
            // goes to the second image.
            var version = this.Version;

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1),
                    Context.cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Window cancellation during the delay ends the reload quietly.
                return;
            }

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                Context.cancellation.Token);

            linked.CancelAfter(TimeSpan.FromSeconds(15));

            var picture = await Context.LoadImageAsync(linked.Token);

            if (version == Version)
            {
                this.ShowPicture(SecondImage, picture);
            }
        }
    }

    private sealed class BusyButtonBuilder
    {
        public Button Button;

        public SettingsPanel Item;

        public MainWindow2 Window;

        public BusyButtonBuilder()
        {
        }

        /// <summary>
        /// The button is enabled only when a document is loaded, support is true (null counts as
        /// false) and the panel is not busy.
        /// </summary>
        internal void UpdateEnabled() => this.Button.IsEnabled = Item.LoadedDocument &&
            Item.Supported.GetValueOrDefault() && !Item.Busy;

        internal async void OnClick(object sender, RoutedEventArgs e) =>
            await Window.RefreshEditorAsync(Item, Button);
    }

    private sealed class SlotMatcher
    {
        public int Slot3;

        public SlotMatcher()
        {
        }

        internal bool MatchesSlot(CameraDevice device) => device.Slot == this.Slot3;
    }

    private sealed class PortButtonBuilder
    {
        public int Index;

        public MainWindow2 Owner;

        public PortButtonBuilder()
        {
        }

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            // Clicking the port that is already selected does nothing.
            if (this.Index == this.Owner.selectedIndex)
            {
                return;
            }

            await this.Owner.ProcessItemAsync(this.Index);
        }
    }

    private sealed class ButtonTagMatcher
    {
        public Button Button;

        public ButtonTagMatcher()
        {
        }

        /// <summary>
        /// object.Equals compares the boxed values, so an int index matches an int Tag of equal
        /// value, and a null Tag never matches a non-null index.
        /// </summary>
        internal bool MatchesIndex(PortItem item) => object.Equals(item.Index, Button.Tag);
    }

    private sealed class PredicateHolder
    {
        public Func<SettingsPanel, bool> Predicate;

        public PredicateHolder()
        {
        }
    }

    private sealed class SlotNumberMatcher
    {
        public int Value;

        public SlotNumberMatcher()
        {
        }

        internal bool MatchesSlot(CameraDevice device) => device.Slot == this.Value;

        internal bool MatchesNumber(ChannelInfo channel) => channel.Number == this.Value;
    }

    private sealed class TabMatcher
    {
        public MainWindow2 Window;

        public TabItem Tab;

        public TabMatcher()
        {
        }

        internal bool IsTabMatch(CameraTab tab) => this.Window.FindTabForPanel(tab.Panel) == this.Tab;

        /// <summary>
        /// Because this negates AllEditorsMatch, it is true both for a tab with no editors and for
        /// a tab where any editor is unsupported.
        /// </summary>
        internal bool HasNoEditors(CameraTab tab) => !this.AllEditorsMatch(tab);

        internal TabItem GetTab(CameraTab tab) => this.Window.FindTabForPanel(tab.Panel);

        /// <summary>
        /// All is true on an empty sequence, so the count check keeps tabs without editors from
        /// matching.
        /// </summary>
        internal bool AllEditorsMatch(CameraTab tab) => tab.Editors.Count > 0
            && tab.Editors.All(this.Window.IsEditorSupported);
    }

    private sealed class PanelContentMatcher
    {
        public StackPanel Panel;

        public PanelContentMatcher()
        {
        }

        /// <summary>
        /// A tab matches only if its content is a ScrollViewer wrapping this exact panel instance;
        /// any other content gives null and no match.
        /// </summary>
        internal bool MatchesPanel(TabItem tab) => (tab.Content as ScrollViewer)?.Content == (object)this.Panel;
    }

    private sealed class DeviceSlotMatcher
    {
        public int Slot2;

        public CameraDevice Device;

        public DeviceSlotMatcher()
        {
        }

        internal bool MatchesSlot(CameraDevice device) => device.Slot == this.Slot2;

        /// <summary>
        /// The host resolved from the config is compared with the device address, ignoring case.
        /// </summary>
        internal bool MatchesAddress(CameraConfig config) => CaltaRio.App.DeviceTreeItem.ResolveHost(config)
            .Equals(this.Device.Address, StringComparison.OrdinalIgnoreCase);

        internal bool MatchesNumber(ChannelInfo channel) => channel.Number == this.Slot2;
    }

    private sealed partial class CheckBoxBinder
    {
        public MainWindow2 Owner;

        public EditorSection Profile;

        public SettingsPanel FirstEditor;

        public SettingsPanel FallbackEntry;

        public bool IsPending;

        public CheckBox CheckBox;

        public CheckBoxBinder()
        {
        }

        /// <summary>
        /// Returns the profile's first editor for the given resource, or null when none matches.
        /// </summary>
        internal SettingsPanel FindEditor(string resource)
        {
            var filter = new ResourceFilter { ResourceName = resource };

            return this.Profile.Editors.FirstOrDefault(filter.MatchesResource);
        }
    }
}
