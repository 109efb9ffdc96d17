/*
 * Edits per-channel analytics rules in a WPF panel. A tree on the left lists camera channels, the
 * categories of their rules, each rule and an add row, and the area beside it shows the selected
 * channel's picture on an annotation canvas with the rule's controls. Every edit reads the
 * channel's config afresh from the result store, changes it through RuleEditor, saves it and
 * usually rebuilds the tree, so the rows follow what was stored. Tree rows are cached by string
 * key and reused on each rebuild, and a selection change rebuilds the tree before the detail is
 * shown. One preview stream is held for the shown channel; switching channel or hiding the panel
 * releases it, and a rule that was added but not yet drawn exists only in memory until its first
 * part is finished or it is deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Annotation;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Attendance;
using CaltaRio.App;
using CaltaRio.Core;
using Core;
using Localization;
using Playback;
using Support;

namespace App.Cameras;

internal sealed partial class ClipTreePanel : DockPanel
{
	/// <summary>
	/// Its PickAsync is awaited by the pick button of the empty detail.
	/// </summary>
	private readonly RetentionMonitor retentionMonitor;
	private readonly IMainView mainView;
	private readonly Func<UsageMonitor> usageMonitorFactory;
	private readonly TreeView tree;
	private readonly ContentControl detailHost;
	private readonly TextBlock statusText;
	/// <summary>
	/// Cache of every tree row by string key: a camera key, a camera key plus KK plus a group or
	/// rule key, or a camera key plus the Kj suffix. SyncItems fills and prunes it, and GetItemKey
	/// rebuilds the same key from a row's tag.
	/// </summary>
	private readonly Dictionary<string, TreeViewItem> treeItems;
	/// <summary>
	/// A rule added by AddRule that has no stored points yet, as (camera key, kind, slot).
	/// RebuildTree and ShowDetail add it as an off, undrawn slot until SavePart or DeleteSlot
	/// clears it.
	/// </summary>
	private (string Camera, string Job, int Frame)? pendingFrame;
	/// <summary>
	/// The key whose detail is on screen. ReleasePreview replays it, ShowDetectedCount and
	/// ClearPart check it, and ShowEmptyDetail clears it.
	/// </summary>
	private CameraJobKey? pendingKey;
	/// <summary>
	/// True while RebuildTree runs, so that selection events raised while the tree is rearranged do
	/// not re-enter ShowSelected.
	/// </summary>
	private bool isUpdating;
	private TextBlock? firstInfoText;
	private TextBlock? secondInfoText;
	/// <summary>
	/// The canvas of the current detail. It is null while the empty detail is shown, and AddPart
	/// then does nothing.
	/// </summary>
	private AnnotationCanvas? canvas;
	/// <summary>
	/// The preview held for one camera key: the tile stream, which ReleasePreview disposes, and the
	/// snapshot cache the picture reads from.
	/// </summary>
	private (string Path, CameraTileStream Source, SnapshotCache Preview)? previewSource;
	/// <summary>
	/// Snapshot loader of a wall tile that shows the channel, or null when no tile shows it.
	/// GetPreview hands it to the new stream.
	/// </summary>
	private Func<CancellationToken, Task<byte[]?>>? frameLoader;

	/// <summary>
	/// Built on first use. It derives from the InRow resource and only swaps the foreground for the
	/// dynamic resource named by StringTable.Ll().
	/// </summary>
	private static readonly Lazy<Style> cautionInRowStyle = new(delegate
	{
		Style style = new Style(typeof(TextBlock), InRow);
		style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.Ll())));
		return style;
	});

	/// <summary>
	/// Culture used for every number shown or parsed in the editors: thresholds, scores, part
	/// labels and counts.
	/// </summary>
	private static readonly CultureInfo formatCulture = CultureInfo.GetCultureInfo(StringTable.jx());

	/// <summary>
	/// The button row of the rule being edited. AddPart rebuilds it after inserting a part.
	/// </summary>
	private ButtonRowBuilder? buttons;

	/// <summary>
	/// The analytics rules of the camera channels: a tree of the channels with their rules by
	/// category and an add row each, and beside it the selected rule over the channel's picture.
	/// </summary>
	public ClipTreePanel(RetentionMonitor retentionMonitor, IMainView mainView, Func<UsageMonitor> usageMonitorFactory)
	{
		this.retentionMonitor = retentionMonitor;
		this.mainView = mainView;
		this.usageMonitorFactory = usageMonitorFactory;
		treeItems = new Dictionary<string, TreeViewItem>();
		tree = new TreeView
		{
			Width = 300.0,
			Margin = new Thickness(0.0, 0.0, 12.0, 0.0)
		};
		detailHost = new ContentControl();
		statusText = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
		};
		Margin = new Thickness(0.0, 14.0, 0.0, 0.0);
		// The status line is docked first and the ScrollViewer is added last, so with DockPanel's
		// default last-child fill the detail takes the remaining space.
		Children.Add(Docked(statusText, Dock.Bottom));
		Children.Add(Docked(tree, Dock.Left));
		Children.Add(new ScrollViewer
		{
			Content = detailHost,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		});
		// RebuildTree guards itself with isUpdating, so selection events raised while it fills the
		// tree are ignored.
		tree.SelectedItemChanged += OnTreeSelectionChanged;
		IsVisibleChanged += OnVisibilityChanged;
		RebuildTree();
		ShowEmptyDetail();
	}

	/// <summary>
	/// Each access builds a new ResultStore over StoragePaths.Data, so every load and save goes to
	/// storage and no store object is kept between calls.
	/// </summary>
	private static ResultStore Store => new ResultStore(StoragePaths.Data);

	/// <summary>
	/// Reads the channel's stored config and normalises it. An unreadable key becomes Guid.Empty
	/// and channel 0 through ParseKey instead of throwing.
	/// </summary>
	private static AnalyticsConfig LoadConfig(string key)
	{
		(Guid id, int index) = ParseKey(key);
		return RuleEditor.Normalize(Store.Get(id, index));
	}

	/// <summary>
	/// Only IO, access and JSON failures are caught and shown in the status line; any other
	/// exception propagates. Callers go on, for example with RebuildTree, even when the save
	/// failed.
	/// </summary>
	private void Save(string key, AnalyticsConfig config)
	{
		(Guid id, int index) = ParseKey(key);
		try
		{
			Store.Set(id, index, config);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Text.Json.JsonException)
		{
			SetStatus(MainWindow.DescribeException(ex), StatusTone.Failure);
		}
	}

	/// <summary>
	/// Rebuilds the tree: each camera channel (every camera, the channels on the wall and those
	/// with stored rules), under it the categories of its listed rules (and of the rule being
	/// added) and the add row.
	/// </summary>
	private void RebuildTree()
	{
		// The flag is reset in finally, so an exception from the store or a device query cannot
		// leave selection handling switched off.
		isUpdating = true;
		try
		{
			Dictionary<string, AnalyticsConfig> stored = Store.Load();
			IReadOnlyList<CameraConfig> devices = mainView.GetDevices();
			// Channels come from three sources, in this order: each device at its own SdkChannel,
			// each wall tile's device and channel, and each stored key whose camera id is still
			// among the devices. Stored rules of a camera that is no longer listed get no row.
			List<(CameraConfig Camera, int Channel)> channels = devices.Select(camera => (camera, camera.SdkChannel)).ToList();
			foreach (CameraTile tile in mainView.GetTiles())
			{
				if (mainView.FindDeviceForTile(tile) is { } found)
				{
					channels.Add(found);
				}
			}
			foreach (string key in stored.Keys)
			{
				(Guid id, int index) = ParseKey(key);
				if (devices.FirstOrDefault(new CaptureIdFilter { captureId = id }.MatchesCaptureId) is { } camera)
				{
					channels.Add((camera, index));
				}
			}
			// Duplicates by (camera id, channel) are dropped, keeping the first. The rest are
			// sorted by camera name in natural order, then by channel, and keyed through
			// ResultStore.BuildKey.
			List<(string Key, CameraConfig Camera, int Channel)> rows = channels.DistinctBy(channel => (channel.Camera.Id, channel.Channel))
				.OrderBy(channel => channel.Camera.Name, NaturalOrder.Instance)
				.ThenBy(channel => channel.Channel)
				.Select(channel => (ResultStore.BuildKey(channel.Camera.Id, channel.Channel), channel.Camera, channel.Channel))
				.ToList();
			// The top-level rows are made to match this list exactly. A new camera row gets a tag
			// without a job, so CreateTreeItem leaves it collapsed.
			SyncItems(tree, rows.Select(row => row.Key).ToList(), key => CreateTreeItem(new CameraJobKey(key, null)));
			foreach ((string key, CameraConfig camera, int channel) in rows)
			{
				TreeViewItem cameraItem = treeItems[key];
				// Headers are replaced on every rebuild, so a renamed camera shows its new name
				// even on a reused row.
				cameraItem.Header = CreateCameraText(global::Attendance.ReportBuilder.EnsureNumbered(camera.Name, channel));
				// Holds the camera key and the normalised stored config, or an empty config when
				// nothing is stored, for the key builders and row factories below.
				JobTreeBuilder builder = new JobTreeBuilder
				{
					owner = this,
					gmo = (key, RuleEditor.Normalize(stored.GetValueOrDefault(key) ?? new AnalyticsConfig()))
				};
				List<RuleSlot> slots = RuleEditor.ListActiveSlots(builder.gmo.Config).ToList();
				// A pending rule of this channel is added as an off, undrawn slot unless the store
				// already lists that kind and slot, so it stays visible while its first part is
				// drawn.
				if (pendingFrame is { } pending && pending.Camera == key && !slots.Any(slot => slot.Kind == pending.Job && slot.Slot == pending.Frame))
				{
					slots.Add(new RuleSlot(pending.Job, pending.Frame, false, false));
				}
				// Only categories that hold at least one slot are kept, in CategoryKinds order.
				// The camera row's children are those groups, followed by the add row.
				string[] groups = RuleEditor.CategoryKinds.Where(group => slots.Any(slot => RuleEditor.FindCategory(slot.Kind) == group)).ToArray();
				builder.createItem = builder.CreateJobItemFor;
				// createItem makes a group row for group keys and the add row for the key that
				// ends in Kj.
				SyncItems(cameraItem, groups.Select(builder.BuildJobKey).Append(key + StringTable.Kj()).ToList(), builder.createItem);
				foreach (string group in groups)
				{
					RuleSlot[] inGroup = slots.Where(slot => RuleEditor.FindCategory(slot.Kind) == group).ToArray();
					// Each group row's children are made to match its slots in order. A new slot
					// row gets a tag with a job, so it starts expanded.
					SyncItems(treeItems[builder.BuildJobKey(group)], inGroup.Select(slot => builder.BuildJobKey(slot.Key)).ToList(), builder.CreateJobItemOnly);
					foreach (RuleSlot slot in inGroup)
					{
						// A rule that is off or not drawn yet is shown in the caution colour.
						TreeViewItem item = treeItems[builder.BuildJobKey(slot.Key)];
						TextBlock text = new TextBlock
						{
							Text = RuleEditor.DescribeSlot(builder.gmo.Config, slot),
							Style = slot.On ? InRow : CautionInRow
						};
						TextOnRed.FollowRow(item, text);
						item.Header = text;
					}
				}
			}
		}
		finally
		{
			isUpdating = false;
		}
	}

	/// <summary>
	/// Shows the selected camera channel or rule; the tree is brought up to date first.
	/// </summary>
	private void ShowSelected()
	{
		// Selecting rows inside RebuildTree would otherwise rebuild and redraw the detail
		// recursively.
		if (isUpdating)
		{
			return;
		}
		// The tree is rebuilt before reading SelectedItem, so the detail is built from the rows as
		// they are now stored.
		RebuildTree();
		// Only camera rows and rule rows open a detail; group rows and add rows fall through to
		// the empty detail.
		if (tree.SelectedItem is TreeViewItem { Tag: CameraJobKey { Group: false, Add: false } key })
		{
			ShowDetail(key);
			return;
		}
		ShowEmptyDetail();
	}

	/// <summary>
	/// Shows the channel's picture: for a camera row with every drawn rule over it, for a rule row
	/// with the rule's parts to draw, its buttons and options.
	/// </summary>
	private void ShowDetail(CameraJobKey? key)
	{
		(Guid id, int channel) = key == null ? (Guid.Empty, 0) : ParseKey(key.Camera);
		// A key whose camera id matches no device, including a Guid.Empty from an unreadable key,
		// leads to the empty detail.
		CameraConfig? camera = mainView.GetDevices().FirstOrDefault(new CaptureIdFilter { captureId = id }.MatchesCaptureId);
		if (key == null || camera == null)
		{
			ShowEmptyDetail();
			return;
		}
		// Another channel's picture is released first (without replaying a key), so the new
		// picture source takes the frame loader of this channel's tile.
		if (previewSource is { } shown && shown.Path != key.Camera)
		{
			// pendingKey is cleared before ReleasePreview, which would otherwise call ShowDetail
			// again for the old channel.
			pendingKey = null;
			ReleasePreview();
		}
		// The loader is looked up only when no preview is held. For the same channel GetPreview
		// reuses the existing preview, which already has its loader.
		if (previewSource == null)
		{
			frameLoader = FindTileFrame(camera.Id, channel);
		}
		SnapshotCache preview = GetPreview(key.Camera, camera, channel);
		// Recorded after GetPreview, because GetPreview may call ReleasePreview, which replays and
		// clears pendingKey.
		pendingKey = key;
		AnalyticsConfig config = LoadConfig(key.Camera);
		// On a camera row Job is null, so no slot is expected here. On a rule row the stored slot
		// wins, and the pending rule is used only while it has no stored entry.
		RuleSlot? slot = RuleEditor.ListActiveSlots(config).FirstOrDefault(listed => listed.Key == key.Job);
		if (slot == null && key.Job != null && pendingFrame is { } pending && pending.Camera == key.Camera && AnalyticsConfig.MakeKey(pending.Job, pending.Frame) == key.Job)
		{
			slot = new RuleSlot(pending.Job, pending.Frame, false, false);
		}
		// A new canvas is built for every detail; handlers of an older canvas stay on the old
		// picture only.
		canvas = new AnnotationCanvas();
		PreviewImageView picture = new PreviewImageView(canvas, preview);
		// Preview failures, and a preview that recovers with a null error, are reported in the
		// status line.
		picture.Problem += OnPreviewProblem;
		firstInfoText = new TextBlock
		{
			Text = global::Attendance.ReportBuilder.EnsureNumbered(camera.Name, channel),
			FontSize = 16.0,
			FontWeight = FontWeights.SemiBold,
			Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
		};
		StackPanel body = new StackPanel();
		body.Children.Add(firstInfoText);
		body.Children.Add(picture);
		// A camera row gets no editable parts, only every drawn rule of the channel behind the
		// picture, and passes false as the canvas's last argument where rule rows pass true.
		if (slot == null)
		{
			canvas.Load(Array.Empty<AnnotationCanvas.AnnotationPart>(), -1, OtherShapes(config, null), false);
		}
		else
		{
			AddRuleEditor(body, key.Camera, config, slot);
		}
		detailHost.Content = body;
	}

	private void AddRuleEditor(StackPanel body, string key, AnalyticsConfig config, RuleSlot slot)
	{
		// Called only from ShowDetail, right after canvas is set, so it is not null here.
		AnnotationCanvas parts = canvas!;
		(string, string, double, double)? range = RuleEditor.GetKindDefaults(slot.Kind);
		RangeCapture capture = new RangeCapture
		{
			owner = this,
			key = key,
			slot = slot,
			hasValue = range.HasValue,
			range = range.GetValueOrDefault()
		};
		// Recognition kinds get no name box, no direction choice and no class choice.
		if (!slot.IsReading)
		{
			TextBox nameBox = new TextBox
			{
				Text = RuleEditor.DescribeSlot(config, slot),
				Width = 320.0,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
			};
			SecondTextCapture nameCommit = new SecondTextCapture
			{
				textBox = nameBox,
				capture = capture
			};
			nameBox.LostKeyboardFocus += nameCommit.OnSecondFocusLost;
			nameBox.KeyDown += nameCommit.OnSecondEnterCommit;
			// Inserted at index 1, so the name box sits between the channel title and the picture.
			body.Children.Insert(1, nameBox);
		}
		// The first part without points is the active one, so a new rule starts drawing at once.
		List<AnnotationCanvas.AnnotationPart> list = BuildParts(config, slot);
		parts.Load(list, FirstIncompletePart(list), OtherShapes(config, slot), true);
		ButtonRowBuilder row = new ButtonRowBuilder
		{
			wrapPanel = new WrapPanel
			{
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			},
			parts = parts,
			owner = this,
			key = key,
			slot = slot
		};
		buttons = row;
		// Finished handlers run in the order they were added: the part is saved and the tree
		// rebuilt before the button row is rebuilt.
		parts.Finished += index => SavePart(key, slot, parts.Parts[index]);
		parts.Finished += row.OnPartChosen;
		parts.Drawing += row.RebuildButtons;
		row.RebuildButtons();
		body.Children.Add(row.wrapPanel);
		// The rule's switch and the detection score it needs (in percent).
		int threshold = (int)Math.Round(config.SureScore * 100.0);
		// A stored SureScore of 0.35 gives 35. The slider is clamped to 1..100, so a score of 0
		// shows 0 in the text while the slider sits at 1.
		AiOptionsPanel options = new AiOptionsPanel
		{
			owner = this,
			key = key,
			slot = slot,
			threshold = threshold,
			isEnabled = slot.On,
			wrapPanel = new WrapPanel(),
			valueText = new TextBlock
			{
				MinWidth = 28.0,
				VerticalAlignment = VerticalAlignment.Center,
				Text = threshold.ToString(formatCulture)
			},
			slider = new Slider
			{
				Minimum = 1.0,
				Maximum = 100.0,
				Width = 160.0,
				IsSnapToTickEnabled = true,
				TickFrequency = 1.0,
				VerticalAlignment = VerticalAlignment.Center,
				Value = Math.Clamp(threshold, 1, 100)
			},
			debounceTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(500.0)
			}
		};
		// Handlers are attached after the initial values are set, so building the panel saves
		// nothing.
		options.debounceTimer.Tick += options.OnDebounceElapsed;
		options.slider.ValueChanged += options.OnSliderChanged;
		// Ticking or unticking the box calls Apply at once; slider moves only restart the 500 ms
		// timer, so a drag is saved once it has been still for half a second.
		options.toggleBox = CreateCheckBox(StringTable.aGH(), options.isEnabled, options.OnToggleAll);
		options.wrapPanel.Children.Add(options.toggleBox);
		options.wrapPanel.Children.Add(Row(CreateHint(StringTable.gf()), options.slider, options.valueText));
		body.Children.Add(options.wrapPanel);
		LabeledRow rows = new LabeledRow();
		if (capture.hasValue)
		{
			TextBox valueBox = new TextBox
			{
				Width = 90.0,
				Text = config.GetValue(slot.Kind, slot.Slot).ToString(formatCulture)
			};
			// capture.text holds the last committed text. CommitThreshold compares against it and
			// saves only real changes.
			capture.text = valueBox.Text;
			TextBoxKeyHandler valueCommit = new TextBoxKeyHandler
			{
				textBox = valueBox,
				capture = capture
			};
			valueBox.LostKeyboardFocus += valueCommit.OnFocusLostCommit;
			valueBox.KeyDown += valueCommit.OnEnterCommit;
			rows.AddRow(capture.range.Item1, Row(valueBox, CreateHint(capture.range.Item2)));
		}
		// Directions are offered only for line kinds whose rule set lists at least one direction;
		// the current one is preselected.
		global::Devices.ConstraintSet set = RuleEditor.LoadRuleSet(config, slot.Kind);
		if (!slot.IsReading && set.Line && set.Directions.Count > 0)
		{
			ComboBox directionBox = new ComboBox
			{
				MinWidth = 170.0,
				DisplayMemberPath = nameof(ChoiceItem.Label),
				SelectedValuePath = nameof(ChoiceItem.Value),
				ItemsSource = set.Directions.Select(direction => new ChoiceItem(direction, global::Devices.RuleConverters.TranslateLabel(direction))).ToArray(),
				SelectedValue = RuleEditor.GetRuleDirection(config, slot.Kind, slot.Slot)
			};
			// A change is saved at once, and the first canvas part takes the direction so the
			// drawing updates without a reload.
			directionBox.SelectionChanged += delegate
			{
				if (directionBox.SelectedValue is string direction)
				{
					Save(key, RuleEditor.SetRuleDirection(LoadConfig(key), slot.Kind, slot.Slot, direction));
					if (parts.Parts.FirstOrDefault() is { } part)
					{
						part.Direction = direction;
						parts.InvalidateVisual();
					}
				}
			};
			rows.AddRow(StringTable.aGj(), directionBox);
		}
		body.Children.Add(rows);
		// When the kind allows no classes, no class row is built at all.
		IReadOnlyList<int> allowed = RuleEditor.GetAllowedClasses(slot.Kind);
		if (!slot.IsReading && allowed.Count > 0)
		{
			SelectedCameraFilter filter = new SelectedCameraFilter
			{
				checkBoxes = new List<CheckBox>(),
				owner = this,
				key = key,
				slot = slot,
				selectedTags = config.GetRuleClasses(slot.Kind, slot.Slot).ToHashSet(),
				tagArray = allowed.ToArray()
			};
			WrapPanel classes = new WrapPanel
			{
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			};
			// The allowed classes in the row; every class of the catalogue and every saved one behind
			// the button, which counts those checked outside the allowed list. Boxes of one class
			// follow each other, and every change stores the checked classes.
			CountLabelUpdater count = new CountLabelUpdater
			{
				button = new Button(),
				filter = filter
			};
			StackPanel others = new StackPanel();
			// Every box is tagged with its class id. SaveClasses and the count label read the
			// tags, and a class can have two boxes, one in the row and one in the popup.
			void AddClassBox(Panel panel, int classId)
			{
				ToggleAllHandler toggle = new ToggleAllHandler
				{
					tag = classId,
					filter = filter
				};
				// A toggle first copies the state to the other boxes of the same class, which
				// saves, and then refreshes the count on the button.
				toggle.allBox = CreateCheckBox(DetectionClasses.GetLabel(classId), filter.selectedTags.Contains(classId), on =>
				{
					toggle.OnToggleAll(on);
					count.UpdateCountLabel();
				});
				toggle.allBox.Tag = classId;
				filter.checkBoxes.Add(toggle.allBox);
				panel.Children.Add(toggle.allBox);
			}
			foreach (int classId in filter.tagArray)
			{
				AddClassBox(classes, classId);
			}
			// Union drops duplicates, so the popup shows each catalogue class once, plus any saved
			// class that is not in the catalogue.
			foreach (int classId in DetectionClasses.Classes.Select(info => info.Class).Union(filter.selectedTags))
			{
				AddClassBox(others, classId);
			}
			count.UpdateCountLabel();
			// The popup holds the full class list and opens from the count button.
			PopupFactory.ShowPopup(count.button, others);
			classes.Children.Add(count.button);
			body.Children.Add(classes);
		}
		// What the detector sees of the rule's classes in the current picture.
		secondInfoText = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center
		};
		// Binds the count result to this channel and rule, so a late result for another rule is
		// not shown.
		ErrorDisplayHandler counter = new ErrorDisplayHandler
		{
			owner = this,
			key = key,
			textBlock = secondInfoText,
			slot = slot
		};
		// The task is discarded; CountAsync catches its own failures and writes them into
		// secondInfoText.
		body.Children.Add(Row(CreateButton(StringTable.oM(), () => _ = CountAsync(counter)), secondInfoText));
		// The delete button's label is the Ji text followed by the rule's description in lower
		// case.
		body.Children.Add(Row(CreateButton(StringTable.Ji() + RuleEditor.DescribeSlot(config, slot).ToLower(formatCulture), () => DeleteSlot(key, slot))));
	}

	/// <summary>
	/// Builds the canvas parts of one rule. Codes tell SavePart and ClearPart which of the rule's
	/// shapes a part is: zone or line index, with the second set of the two-set kind starting at
	/// 10.
	/// </summary>
	private static List<AnnotationCanvas.AnnotationPart> BuildParts(AnalyticsConfig config, RuleSlot slot)
	{
		List<AnnotationCanvas.AnnotationPart> parts = new List<AnnotationCanvas.AnnotationPart>();
		if (slot.IsReading)
		{
			// A recognition kind: its drawn zones, numbered.
			global::Devices.ConstraintSet zones = RuleEditor.LoadRuleSet(config, AnalyticsConfig.ZoneKindFor(slot.Kind));
			// Zones without enough points are skipped but keep their index, so with zone 0 empty
			// and zone 1 drawn the only part is labelled 2 with code 1.
			for (int index = 0; index < zones.Rules.Count; index++)
			{
				if (RuleEditor.HasEnoughPoints(zones.Rules[index]))
				{
					parts.Add(CreatePart((index + 1).ToString(formatCulture), zones, index, zones.Rules[index]));
				}
			}
		}
		else if (slot.Kind == StringTable.Ky())
		{
			// The two-set kind: its own lines (codes from 0) and the lines of the set sub-slot 10
			// resolves to (codes from 10); the first of each is always offered.
			global::Devices.ConstraintSet lines = RuleEditor.LoadRuleSet(config, slot.Kind);
			// The second set is whatever kind ResolveSlot gives for sub-slot 10, so its rules are
			// loaded separately from the kind's own lines.
			global::Devices.ConstraintSet second = RuleEditor.LoadRuleSet(config, RuleEditor.ResolveSlot(slot.Kind, slot.Slot, 10).Kind);
			for (int index = 0; index < lines.Rules.Count; index++)
			{
				// The first line of each set is always included, even undrawn, so both sets can be
				// started.
				if (index == 0 || RuleEditor.HasEnoughPoints(lines.Rules[index]))
				{
					parts.Add(CreatePart(StringTable.apc() + (index + 1).ToString(formatCulture), lines, index, lines.Rules[index]));
				}
			}
			for (int index = 0; index < second.Rules.Count; index++)
			{
				if (index == 0 || RuleEditor.HasEnoughPoints(second.Rules[index]))
				{
					parts.Add(CreatePart(StringTable.apC() + (index + 1).ToString(formatCulture), second, 10 + index, second.Rules[index]));
				}
			}
		}
		else
		{
			global::Devices.ConstraintSet rules = RuleEditor.LoadRuleSet(config, slot.Kind);
			// Any other kind has one part with code 0 for its slot's rule. A slot index past the
			// list gives an empty part.
			parts.Add(CreatePart(string.Empty, rules, 0, rules.Rules.ElementAtOrDefault(slot.Slot)));
		}
		return parts;
	}

	/// <summary>
	/// With a null rule the part has no shape and no direction and starts empty; the set supplies
	/// whether it is a line and its point limits.
	/// </summary>
	private static AnnotationCanvas.AnnotationPart CreatePart(string label, global::Devices.ConstraintSet set, int code, global::Devices.DetectionZone? rule)
	{
		AnnotationCanvas.AnnotationPart part = new AnnotationCanvas.AnnotationPart(label, set.Line, set.MinPoints, set.MaxPoints, code);
		if (rule != null)
		{
			part.SetShape(rule.Points);
			part.Direction = rule.Direction;
		}
		return part;
	}

	/// <summary>
	/// The drawn areas and lines of the channel's other rules, drawn faint behind the shown one.
	/// </summary>
	private static IReadOnlyList<(bool, IReadOnlyList<NormalizedPoint>)> OtherShapes(AnalyticsConfig config, RuleSlot? shown)
	{
		// Each shape is (is line, points). Zones of recognition kinds always count as areas, and
		// other rules contribute only the points of part 0.
		List<(bool, IReadOnlyList<NormalizedPoint>)> shapes = new List<(bool, IReadOnlyList<NormalizedPoint>)>();
		// With shown null, as for a camera row, every listed rule is included.
		foreach (RuleSlot slot in RuleEditor.ListActiveSlots(config).Where(slot => slot.Key != shown?.Key))
		{
			if (slot.IsReading)
			{
				shapes.AddRange(RuleEditor.GetRulePointGroups(config, slot.Kind).Select(points => (false, points)));
			}
			else
			{
				shapes.Add((AnalyticsConfig.IsLineKind(slot.Kind), RuleEditor.GetRulePoints(config, slot.Kind, slot.Slot, 0)));
			}
		}
		// Rules with no points are dropped, so undrawn rules leave nothing faint behind the
		// picture.
		return shapes.Where(shape => shape.Item2.Count > 0).ToList();
	}

	/// <summary>
	/// The picture of the channel's tile on the wall, when one shows it.
	/// </summary>
	private Func<CancellationToken, Task<byte[]?>>? FindTileFrame(Guid camera, int channel)
	{
		// The first tile whose device and channel match wins; that tile's snapshot becomes the
		// preview's frame source.
		foreach (CameraTile tile in mainView.GetTiles())
		{
			if (mainView.FindDeviceForTile(tile) is { } found && found.Item1.Id == camera && found.Item2 == channel)
			{
				return new PayloadDownloader { source = tile }.DownloadAsync;
			}
		}
		return null;
	}

	private void OnPreviewProblem(Exception? error)
	{
		// A null error reports StringAt2 in the neutral tone; any exception is described in the
		// failure tone.
		SetStatus(error == null ? StringTable.StringAt2() : MainWindow.DescribeException(error), error == null ? StatusTone.Neutral : StatusTone.Failure);
	}

	/// <summary>
	/// Adds a rule of the kind to the camera channel: a recognition kind is switched on; any other
	/// kind takes its first free slot and stays listed as pending until its area is drawn. A kind
	/// without a free slot selects its rule already listed.
	/// </summary>
	private void AddRule(string key, string kind)
	{
		// AddRule is reached from a kind button of the add row's popup.
		AnalyticsConfig config = LoadConfig(key);
		int free = RuleEditor.FindFreeSlot(config, kind);
		string? job;
		// FindFreeSlot below zero means no room; the first listed rule of that kind is selected
		// instead, or the camera row when none is listed.
		if (free < 0)
		{
			job = RuleEditor.ListActiveSlots(config).FirstOrDefault(slot => slot.Kind == kind)?.Key;
		}
		else if (RuleEditor.IsPersonKind(kind))
		{
			// For this kind the kind is reset and saved at once, and the row key uses slot -1.
			Save(key, RuleEditor.ResetKind(config, kind));
			job = AnalyticsConfig.MakeKey(kind, -1);
		}
		else
		{
			// Other kinds are not saved yet: the pending entry makes RebuildTree list the slot
			// until a part is finished.
			pendingFrame = (key, kind, free);
			job = AnalyticsConfig.MakeKey(kind, free);
		}
		// Rebuilt before selecting, so the new row exists in treeItems when SelectItem looks it
		// up.
		RebuildTree();
		SelectItem(key, job);
	}

	/// <summary>
	/// Gives the add row's button its popup: the rule kinds under their categories.
	/// </summary>
	private void AttachKindPopup(Button button, string key)
	{
		PopupCapture capture = new PopupCapture
		{
			owner = this,
			key = key,
			stack = new StackPanel()
		};
		foreach (string group in RuleEditor.CategoryKinds)
		{
			ChoiceFilter filter = new ChoiceFilter
			{
				value = group,
				popupCapture = capture
			};
			// The predicate keeps the category pairs whose first item is this category; the second
			// item is the kind handed to AddRule.
			filter.predicate = filter.MatchesValue;
			capture.stack.Children.Add(new TextBlock
			{
				Text = group,
				FontWeight = FontWeights.SemiBold,
				Margin = new Thickness(0.0, 6.0, 0.0, 4.0)
			});
			foreach ((string, string) pair in RuleEditor.CategoryPairs.Where(filter.predicate))
			{
				ChoiceClickHandler handler = new ChoiceClickHandler
				{
					label = pair.Item2,
					filter = filter
				};
				Button choice = new Button
				{
					Content = RuleEditor.ToDisplayName(pair.Item2),
					HorizontalContentAlignment = HorizontalAlignment.Left,
					Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
				};
				choice.Click += handler.OnChoiceClicked;
				capture.stack.Children.Add(choice);
			}
		}
		// The popup is stored after all buttons exist; a click closes it through this field.
		capture.popup = PopupFactory.ShowPopup(button, capture.stack);
	}

	/// <summary>
	/// Adds an empty part to the canvas and makes it the active one, stored once drawn: a further
	/// zone of a recognition kind, or for the two-set kind a further line of its own set
	/// (<paramref name="first"/>) or of the set sub-slot 10 resolves to (<paramref name="second"/>).
	/// </summary>
	private void AddPart(string key, RuleSlot slot, bool first, bool second)
	{
		// Both are set only while a rule editor is shown.
		if (canvas == null || buttons == null)
		{
			return;
		}
		AnalyticsConfig config = LoadConfig(key);
		// The second set numbers its codes from 10, the others from 0, matching BuildParts.
		int start = second ? 10 : 0;
		global::Devices.ConstraintSet set = RuleEditor.LoadRuleSet(config, RuleEditor.ResolveSlot(slot.Kind, slot.Slot, start).Kind);
		List<AnnotationCanvas.AnnotationPart> parts = canvas.Parts.ToList();
		int code = start;
		// Takes the lowest unused code from the start; with parts at codes 10 and 11 the new part
		// gets 12 and is labelled 3.
		while (parts.Any(part => part.Code == code))
		{
			code++;
		}
		string number = (code - start + 1).ToString(formatCulture);
		parts.Add(CreatePart(first ? StringTable.apc() + number : second ? StringTable.apC() + number : number, set, code, null));
		// The new part is passed as the active one, so drawing starts on it at once; it is saved
		// only when the canvas reports it finished.
		canvas.Load(parts, parts.Count - 1, OtherShapes(config, slot), true);
		buttons.RebuildButtons();
	}

	/// <summary>
	/// Shows how many objects of a rule's classes the detector saw, unless another rule is shown by
	/// now.
	/// </summary>
	private void ShowDetectedCount(string key, RuleSlot slot, int count)
	{
		// pendingKey identifies the detail on screen now, so a count that arrives after the user
		// moved on is dropped.
		if (secondInfoText != null && pendingKey != null && pendingKey.Camera == key && pendingKey.Job == slot.Key)
		{
			secondInfoText.Text = count.ToString(formatCulture);
		}
	}

	/// <summary>
	/// Runs the detector on the current picture with the channel's score and counts the objects of
	/// the rule's classes.
	/// </summary>
	private async Task CountAsync(ErrorDisplayHandler handler)
	{
		try
		{
			// Uses the latest frame the preview cache holds; without one the BBI message is raised
			// and shown as an error.
			byte[] frame = previewSource?.Preview.Latest ?? throw new InvalidOperationException(StringTable.BBI());
			// When no shared detector exists, the failure names the model file of the first
			// default model.
			ObjectDetector detector = ObjectDetector.Shared ?? throw new FileNotFoundException(null, ObjectDetector.GetModelPath(AiModelHelper.Default[0]));
			AnalyticsConfig config = LoadConfig(handler.key);
			// The channel's SureScore is used as the detector's threshold, so the count matches
			// the score being edited.
			DetectionResult result = await detector.DetectAsync(frame, config.SureScore, CancellationToken.None);
			// Only detections whose class the rule contains are counted.
			handler.ShowCount(result.Detections.Count(detection => config.ContainsRuleClass(handler.slot.Kind, handler.slot.Slot, detection.ClassId)));
		}
		catch (Exception ex) when (!(ex is OutOfMemoryException))
		{
			handler.ShowError(ex);
		}
	}

	/// <summary>
	/// Stores a finished part's points; a rule that was pending is listed from then on.
	/// </summary>
	private void SavePart(string key, RuleSlot slot, AnnotationCanvas.AnnotationPart part)
	{
		// Config is reloaded before the change, so points saved by earlier parts are kept.
		Save(key, RuleEditor.SetRulePoints(LoadConfig(key), slot.Kind, slot.Slot, part.Code, part.Shape));
		// Once stored, the rule is listed from the store, so its pending entry is dropped.
		if (pendingFrame is { } pending && pending.Camera == key && pending.Job == slot.Kind && pending.Frame == slot.Slot)
		{
			pendingFrame = null;
		}
		RebuildTree();
	}

	private void DeleteSlot(string key, RuleSlot slot)
	{
		Save(key, RuleEditor.ClearSlot(LoadConfig(key), slot));
		// Any pending rule is dropped, not only the deleted one, and the camera row is selected
		// afterwards.
		pendingFrame = null;
		RebuildTree();
		SelectItem(key, null);
	}

	/// <summary>
	/// Makes the children of aa exactly the rows for keys ab, in order, reusing cached rows. With
	/// children A, B, C and keys A, C: C is removed and reinserted at index 1 giving A, C, B, then
	/// the trailing B is removed and its key leaves the cache.
	/// </summary>
	private void SyncItems(ItemsControl aa, IReadOnlyList<string> ab, Func<string, TreeViewItem> ac)
	{
		for (int ad = 0; ad < ab.Count; ad++)
		{
			if (!treeItems.TryGetValue(ab[ad], out TreeViewItem? ae))
			{
				// A key not yet cached gets a row from the factory, which is cached before it is
				// placed.
				ae = ac(ab[ad]);
				treeItems[ab[ad]] = ae;
			}
			if (ad >= aa.Items.Count || !ReferenceEquals(aa.Items[ad], ae))
			{
				// A row can only sit in one ItemsControl, so it is removed from its current parent
				// before insertion.
				if (ae.Parent is ItemsControl af)
				{
					af.Items.Remove(ae);
				}
				// Min keeps the insert index valid when the parent has fewer children than the
				// position.
				aa.Items.Insert(Math.Min(ad, aa.Items.Count), ae);
			}
		}
		// Rows past the new count are removed from the end, and their keys are rebuilt from the
		// tags to drop them from the cache.
		while (aa.Items.Count > ab.Count)
		{
			ItemCollection ai = aa.Items;
			object aj = ai[ai.Count - 1];
			aa.Items.RemoveAt(aa.Items.Count - 1);
			if (aj is TreeViewItem ag && ag.Tag is CameraJobKey ah)
			{
				treeItems.Remove(GetItemKey(ah));
			}
		}
	}

	/// <summary>
	/// Looked up in the application resources on each use.
	/// </summary>
	private static Style RowStyle => (Style)Application.Current.FindResource(StringTable.Ki());

	private static Style InRow => (Style)Application.Current.FindResource(StringTable.Kk());

	private static Style CautionInRow => cautionInRowStyle.Value;

	/// <summary>
	/// True gives the InRow style; false clears the local style so the default applies.
	/// </summary>
	private static void ApplyInRowStyle(TextBlock aa, bool ab)
	{
		if (ab)
		{
			aa.Style = InRow;
		}
		else
		{
			aa.ClearValue(FrameworkElement.StyleProperty);
		}
	}

	/// <summary>
	/// Camera rows carry no job and start collapsed; rule rows carry a job and start expanded.
	/// </summary>
	private static TreeViewItem CreateTreeItem(CameraJobKey aa)
	{
		TreeViewItem treeViewItem = new TreeViewItem();
		treeViewItem.Tag = aa;
		treeViewItem.IsExpanded = aa.Job != null;
		treeViewItem.Style = RowStyle;
		return treeViewItem;
	}

	/// <summary>
	/// Rebuilds the cache key SyncItems stored the row under: the add suffix for add rows, the
	/// camera key alone for camera rows, and camera key plus KK plus the job otherwise.
	/// </summary>
	private static string GetItemKey(CameraJobKey aa)
	{
		if (!aa.Add)
		{
			string? job = aa.Job;
			if (job == null)
			{
				return aa.Camera;
			}
			return aa.Camera + StringTable.KK() + job;
		}
		return aa.Camera + StringTable.Kj();
	}

	/// <summary>
	/// A category row: its tag holds the group name as job with Group set, so GetItemKey gives the
	/// same key as BuildJobKey for the group.
	/// </summary>
	private TreeViewItem CreateJobItem(string aa, string ab)
	{
		RowHolder holder = new RowHolder();
		TextBlock textBlock = new TextBlock
		{
			Text = ab,
			FontSize = 12.0,
			Style = InRow
		};
		TreeViewItem treeViewItem = new TreeViewItem();
		treeViewItem.Tag = new CameraJobKey(aa, ab, true);
		treeViewItem.Header = textBlock;
		treeViewItem.IsExpanded = true;
		// Group rows cannot take focus, and ShowSelected treats them as empty detail.
		treeViewItem.Focusable = false;
		treeViewItem.Style = RowStyle;
		holder.row = treeViewItem;
		TextOnRed.FollowRow(holder.row, textBlock);
		// Once the template is applied, the element named by apD in it is hidden.
		holder.row.Loaded += holder.ShowHiddenElement;
		return holder.row;
	}

	private TreeViewItem CreateAddItem(string aa)
	{
		Button button = new Button
		{
			Content = StringTable.KL(),
			Padding = new Thickness(10.0, 2.0, 10.0, 2.0),
			HorizontalAlignment = HorizontalAlignment.Left
		};
		// The popup of rule kinds is attached to the add button, and choosing a kind calls AddRule
		// for this channel.
		AttachKindPopup(button, aa);
		TreeViewItem treeViewItem = new TreeViewItem();
		treeViewItem.Tag = new CameraJobKey(aa, null, false, true);
		treeViewItem.Header = button;
		treeViewItem.Focusable = false;
		treeViewItem.Style = RowStyle;
		return treeViewItem;
	}

	/// <summary>
	/// The camera row is expanded, then the rule row, or the camera row when job is null, is
	/// selected; selection raises OnTreeSelectionChanged and so shows the detail.
	/// </summary>
	private void SelectItem(string aa, string? job)
	{
		if (treeItems.TryGetValue(aa, out TreeViewItem? value))
		{
			value.IsExpanded = true;
		}
		if (treeItems.TryGetValue((job != null) ? (aa + StringTable.KK() + job) : aa, out TreeViewItem? value2))
		{
			value2.IsSelected = true;
			value2.BringIntoView();
		}
	}

	/// <summary>
	/// The preview stream is not released here; only the detail content, canvas and pending key are
	/// reset.
	/// </summary>
	private void ShowEmptyDetail()
	{
		pendingKey = null;
		canvas = null;
		Button button = new Button
		{
			Content = StringTable.hq(),
			HorizontalAlignment = HorizontalAlignment.Left
		};
		button.Click += OnPickClicked;
		detailHost.Content = new StackPanel
		{
			Children = { button }
		};
	}

	/// <summary>
	/// Picks the part to activate: -1 for no parts, else the first without points, else 0. With
	/// parts of 4, 0 and 2 points it returns 1.
	/// </summary>
	private static int FirstIncompletePart(IReadOnlyList<AnnotationCanvas.AnnotationPart> aa)
	{
		if (aa.Count == 0)
		{
			return -1;
		}
		return Math.Max(0, aa.ToList().FindIndex((AnnotationCanvas.AnnotationPart x) => x.Points.Count == 0));
	}

	private void SetStatus(string aa, StatusTone ab)
	{
		StatusText.SetStatus(statusText, aa, ab, true);
	}

	/// <summary>
	/// Returns the preview for camera key aa, reusing the held one when the key matches and
	/// otherwise releasing it and opening a new stream for channel ac.
	/// </summary>
	private SnapshotCache GetPreview(string aa, CameraConfig ab, int ac)
	{
		PayloadSource source = new PayloadSource();
		source.requestId = ac;
		// The same key keeps the running stream, so reopening a rule of the shown channel does not
		// reconnect.
		if (previewSource is { } tuple && tuple.Path == aa)
		{
			return tuple.Preview;
		}
		ReleasePreview();
		source.loader = frameLoader;
		source.cache = new CameraTileStream(ab, source.requestId, source.LoadBytesAsync);
		// The cache asks PayloadSource for the request id and frames; the third argument always
		// returns false.
		SnapshotCache preview = new SnapshotCache(source.GetRequestId, source.LoadPayloadAsync, () => false);
		previewSource = (aa, source.cache, preview);
		return preview;
	}

	/// <summary>
	/// Drops the preview and its loader at once and disposes the stream on the thread pool,
	/// ignoring disposal errors except OutOfMemoryException.
	/// </summary>
	private void ReleasePreview()
	{
		if (!(previewSource is { } tuple))
		{
			return;
		}
		previewSource = null;
		frameLoader = null;
		Task.Run(async delegate
		{
			try
			{
				await tuple.Source.DisposeAsync();
			}
			catch (Exception ex) when (!(ex is OutOfMemoryException))
			{
			}
		});
		// A shown detail is rebuilt when the panel is visible, which opens a fresh preview; when
		// hidden the key is only cleared.
		if (pendingKey != null)
		{
			CameraJobKey key = pendingKey;
			pendingKey = null;
			if (IsVisible)
			{
				ShowDetail(key);
			}
		}
	}

	/// <summary>
	/// Reads a key as a Guid before the first colon and a channel after it: an unparsable Guid
	/// becomes Guid.Empty, and a missing or unparsable channel becomes 0.
	/// </summary>
	private static (Guid Id, int Index) ParseKey(string key)
	{
		string[] parts = key.Split(':');
		return (Guid.TryParse(parts[0], out Guid result) ? result : Guid.Empty, (parts.Length > 1 && int.TryParse(parts[1], out var result2)) ? result2 : 0);
	}

	/// <summary>
	/// Accepts the two exact formats kr and kS under invariant culture, below one day, and rewrites
	/// the value in the kS format. On failure the text box is focused and selected, and ab is
	/// StringAt2.
	/// </summary>
	private static bool TryNormalizeInterval(TextBox aa, out string ab)
	{
		if (TimeSpan.TryParseExact(aa.Text.Trim(), [StringTable.kr(), StringTable.kS()], CultureInfo.InvariantCulture, out TimeSpan value) && value < TimeSpan.FromDays(1.0))
		{
			ab = value.ToString(StringTable.kS(), CultureInfo.InvariantCulture);
			return true;
		}
		TextFieldFocus.FocusAndSelect(aa);
		ab = StringTable.StringAt2();
		return false;
	}

	private static TextBlock CreateCameraText(string aa)
	{
		TextBlock textBlock = new TextBlock
		{
			Text = aa,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		// The foreground follows the resource named by StringAt17, so it updates when the resource
		// changes.
		textBlock.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
		return textBlock;
	}

	private static TextBlock CreateHint(string aa)
	{
		return new TextBlock
		{
			Text = aa,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(8.0, 0.0, 8.0, 0.0)
		};
	}

	private static T Docked<T>(T aa, Dock ab) where T : UIElement
	{
		DockPanel.SetDock(aa, ab);
		return aa;
	}

	private static StackPanel Row(params UIElement[] items)
	{
		StackPanel stackPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal
		};
		foreach (UIElement child in items)
		{
			stackPanel.Children.Add(child);
		}
		return PanelLayout.TightenChildren(stackPanel);
	}

	/// <summary>
	/// The handler is attached after IsChecked is set, so the initial state does not call it.
	/// </summary>
	private static CheckBox CreateCheckBox(string aa, bool ab, Action<bool> ac)
	{
		CheckBox checkBox = new CheckBox();
		checkBox.Content = aa;
		checkBox.IsChecked = ab;
		checkBox.Margin = new Thickness(0.0, 0.0, 18.0, 0.0);
		checkBox.VerticalAlignment = VerticalAlignment.Center;
		AttachToggle(checkBox, ac);
		return checkBox;
	}

	private static void AttachToggle(CheckBox aa, Action<bool> ab)
	{
		aa.Checked += delegate
		{
			ab(obj: true);
		};
		aa.Unchecked += delegate
		{
			ab(obj: false);
		};
	}

	/// <summary>
	/// When ac is true the style comes from the resource named by StringAt309; ButtonRowBuilder
	/// uses this for the active part and for primary actions.
	/// </summary>
	private Button CreateButton(string aa, Action ab, bool ac = false)
	{
		Button button = new Button
		{
			Content = aa,
			Margin = new Thickness(0.0, 0.0, 6.0, 8.0),
			MinWidth = 80.0
		};
		if (ac)
		{
			button.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringAt309());
		}
		button.Click += delegate
		{
			ab();
		};
		return button;
	}

	private async void OnRefreshClicked(object aa, RoutedEventArgs ab)
	{
		await retentionMonitor.PickAsync();
	}

	private void OnTreeSelectionChanged(object aa, RoutedPropertyChangedEventArgs<object> ab)
	{
		ShowSelected();
	}

	/// <summary>
	/// Hiding releases the preview; showing again rebuilds the detail unless a detail is still on
	/// record.
	/// </summary>
	private void OnVisibilityChanged(object aa, DependencyPropertyChangedEventArgs ab)
	{
		if (!IsVisible)
		{
			ReleasePreview();
			return;
		}
		if (pendingKey == null)
		{
			ShowSelected();
		}
	}

	private async void OnPickClicked(object aa, RoutedEventArgs ab)
	{
		await retentionMonitor.PickAsync();
	}

	internal static void ResetStatics()
	{
	}

	/// <summary>
	/// Names that end in neither ks nor kT give kJ; the others lose their last three characters.
	/// </summary>
	internal static string StripExtension(string aa)
	{
		if (!aa.EndsWith(StringTable.ks(), StringComparison.Ordinal) && !aa.EndsWith(StringTable.kT(), StringComparison.Ordinal))
		{
			return StringTable.kJ();
		}
		return aa.Substring(0, aa.Length - 3);
	}

	/// <summary>
	/// Tag of every tree row: the camera key, the job (group name or rule key), and whether the row
	/// is a group row or an add row.
	/// </summary>
	private sealed record CameraJobKey(string Camera, string? Job, bool Group = false, bool Add = false);

	private sealed record ChoiceItem(string Value, string Label);

	/// <summary>
	/// Two-column grid: labels in an auto-width column, editors in the column that takes the rest.
	/// </summary>
	private sealed class LabeledRow : Grid
	{
		public LabeledRow()
		{
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
			ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
		}

		/// <summary>
		/// Each call appends an auto-height row. The label gets the StringAt17 foreground, and a
		/// FrameworkElement editor gets uniform margins and vertical centring.
		/// </summary>
		public void AddRow(string aa, UIElement ab)
		{
			int count = RowDefinitions.Count;
			RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			TextBlock label = new TextBlock
			{
				Text = aa,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0.0, 3.0, 16.0, 3.0)
			};
			label.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
			if (ab is FrameworkElement element)
			{
				element.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);
				element.VerticalAlignment = VerticalAlignment.Center;
			}
			Grid.SetRow(label, count);
			Grid.SetRow(ab, count);
			Grid.SetColumn(ab, 1);
			Children.Add(label);
			Children.Add(ab);
		}
	}

	private sealed class PayloadDownloader
	{
		public CameraTile source;

		internal async Task<byte[]> DownloadAsync(CancellationToken aa)
		{
			return await source.CaptureSnapshotAsync(aa);
		}
	}

	/// <summary>
	/// Its method serves as a FirstOrDefault predicate matching a device by id.
	/// </summary>
	private sealed class CaptureIdFilter
	{
		public Guid captureId;

		internal bool MatchesCaptureId(CameraConfig aa)
		{
			return aa.Id == captureId;
		}
	}

	private sealed class SelectionState
	{
		public (string, string, int) selection;
	}

	private sealed partial class LabelMatcher
	{
		public RuleSlot slot;

		internal bool MatchesKind((string, string) c)
		{
			return c.Item2 == slot.Kind;
		}
	}

	private sealed partial class JobTreeBuilder
	{
		public ClipTreePanel owner;

		public Func<string, TreeViewItem> createItem;

		public (string Camera, AnalyticsConfig Config) gmo;

		/// <summary>
		/// Same key form as GetItemKey for rows under this camera, so SyncItems and treeItems
		/// agree.
		/// </summary>
		internal string BuildJobKey(string aa)
		{
			return string.Concat(gmo.Item1, StringTable.KK(), aa);
		}

		/// <summary>
		/// Keys ending in Kj make the add row; any other key makes a group row named by the text
		/// after the camera key and one more character.
		/// </summary>
		internal TreeViewItem CreateJobItemFor(string aa)
		{
			if (!aa.EndsWith(StringTable.Kj(), StringComparison.Ordinal))
			{
				return owner.CreateJobItem(gmo.Item1, aa.Substring(gmo.Item1.Length + 1));
			}
			return owner.CreateAddItem(gmo.Item1);
		}

		/// <summary>
		/// A rule row whose job is the text after the camera key and one more character.
		/// </summary>
		internal TreeViewItem CreateJobItemOnly(string aa)
		{
			return CreateTreeItem(new CameraJobKey(gmo.Item1, aa.Substring(gmo.Item1.Length + 1)));
		}
	}

	private sealed class ItemScope
	{
	}

	private sealed class TextCapture
	{
		public string text;
	}

	private sealed class NameCapture
	{
		public string name;
	}

	private sealed class RowHolder
	{
		public TreeViewItem row;

		internal void ShowHiddenElement(object aa, RoutedEventArgs ab)
		{
			// Hidden rather than collapsed, so the element keeps its space in the layout.
			if (row.Template?.FindName(StringTable.apD(), row) is UIElement element)
			{
				element.Visibility = Visibility.Hidden;
			}
		}
	}

	private sealed class PanelRowCapture
	{
		public ClipTreePanel owner;

		public TreeViewItem row;
	}

	private sealed class PopupCapture
	{
		public Popup popup;

		public ClipTreePanel owner;

		public string key;

		public StackPanel stack;
	}

	private sealed class ChoiceFilter
	{
		public string value;

		public PopupCapture popupCapture;

		public Func<(string, string), bool> predicate;

		internal bool MatchesValue((string, string) c)
		{
			return c.Item1 == value;
		}
	}

	private sealed class ChoiceClickHandler
	{
		public string label;

		public ChoiceFilter filter;

		/// <summary>
		/// Closes the popup before adding the rule, since AddRule rebuilds the tree and selects the
		/// new row.
		/// </summary>
		internal void OnChoiceClicked(object aa, RoutedEventArgs ab)
		{
			if (filter.popupCapture.popup != null)
			{
				filter.popupCapture.popup.IsOpen = false;
			}
			filter.popupCapture.owner.AddRule(filter.popupCapture.key, label);
		}
	}

	private sealed class CameraIdFilter
	{
		public Guid cameraId;

		public CameraJobKey key;

		internal bool MatchesCameraId(CameraConfig aa)
		{
			return aa.Id == cameraId;
		}
	}

	private sealed class JobNameCapture
	{
		public string jobName;
	}

	private sealed partial class AiOptionsPanel
	{
		public ClipTreePanel owner;

		public string kind;

		public CameraConfig clip;

		public int threshold;

		public bool isEnabled;

		public WrapPanel wrapPanel;

		public CheckBox enabledBox;

		public ComboBox comboBox;

		public TextBlock valueText;

		public Slider slider;

		public DispatcherTimer debounceTimer;

		public CheckBox toggleBox;

		public TextBox firstTextBox;

		public TextBox secondTextBox;

		public WrapPanel checkWrap;

		public Action<bool> onChanged;

		public string key;

		public RuleSlot slot;

		internal void OnDebounceElapsed(object? aa, EventArgs ab)
		{
			ToggleOrApply();
		}

		/// <summary>
		/// Stores the rule's switch and the channel's detection score. Switching on a rule that is
		/// not drawn yet leaves it off.
		/// </summary>
		internal void Apply()
		{
			debounceTimer.Stop();
			AnalyticsConfig config = LoadConfig(key);
			// The stored slot is preferred over the captured one, which may be the pending
			// placeholder or out of date.
			RuleSlot current = RuleEditor.ListActiveSlots(config).FirstOrDefault(listed => listed.Key == slot.Key) ?? slot;
			// Saves the switch state and the channel score together; the slider value 35 becomes
			// SureScore 0.35. The tree is rebuilt so the row colour follows the switch.
			owner.Save(key, RuleEditor.SetSlotDrawn(config, current, toggleBox.IsChecked.GetValueOrDefault()) with { SureScore = slider.Value / 100.0 });
			owner.RebuildTree();
		}

		/// <summary>
		/// Truncated to an int for display; the slider snaps to whole ticks, so this is the value
		/// Apply will store.
		/// </summary>
		internal void OnSliderChanged(object aa, RoutedPropertyChangedEventArgs<double> ab)
		{
			valueText.Text = ((int)slider.Value).ToString(formatCulture);
			debounceTimer.Stop();
			debounceTimer.Start();
		}

		/// <summary>
		/// When the switch is off, ticking it raises Checked, which calls Apply through
		/// OnToggleAll, so the score is saved along with switching the rule on.
		/// </summary>
		internal void ToggleOrApply()
		{
			if (!toggleBox.IsChecked.GetValueOrDefault())
			{
				toggleBox.IsChecked = true;
				return;
			}
			Apply();
		}

		internal void OnToggleAll(bool aa)
		{
			ResetStatics();
			Apply();
		}

		internal void OnEnabledChanged(bool aa)
		{
			ToggleOrApply();
		}
	}

	private sealed class CheckBoxCapture
	{
		public CheckBox checkBox;

		public AiOptionsPanel panel;
	}

	private sealed class TextBoxFocusHandler
	{
		public TextBox textBox;

		public string lastText;

		public AiOptionsPanel panel;

		/// <summary>
		/// Commits only when the text changed since the last commit.
		/// </summary>
		internal void OnFocusLost(object aa, KeyboardFocusChangedEventArgs ab)
		{
			if (textBox.Text != lastText)
			{
				lastText = textBox.Text;
				panel.ToggleOrApply();
			}
		}

		internal void OnKeyCommit(object aa, KeyEventArgs ab)
		{
			if (ab.Key == Key.Return && textBox.Text != lastText)
			{
				lastText = textBox.Text;
				panel.ToggleOrApply();
			}
		}
	}

	private sealed class RangeCapture
	{
		public ClipTreePanel owner;

		public string text;

		public bool hasValue;

		public (string, string, double, double) range;

		public string key;

		public RuleSlot slot;
	}

	private sealed partial class TextBoxKeyHandler
	{
		public TextBox textBox;

		public RangeCapture capture;

		internal void OnFocusLostCommit(object aa, KeyboardFocusChangedEventArgs ab)
		{
			CommitThreshold();
		}

		/// <summary>
		/// Stores a changed threshold, kept within the kind's range; text that is no number is
		/// selected for correction.
		/// </summary>
		internal void CommitThreshold()
		{
			// Commits only for kinds with a value row, and only when the text changed since the
			// last commit.
			if (!capture.hasValue || textBox.Text == capture.text)
			{
				return;
			}
			// Text that does not parse as a number in formatCulture is selected for correction and
			// nothing is saved.
			if (!double.TryParse(textBox.Text.Trim(), NumberStyles.Float, formatCulture, out double value))
			{
				TextFieldFocus.FocusAndSelect(textBox);
				return;
			}
			// With a range of 1 to 60, typing 90 stores 60 and shows 60 in the box.
			value = Math.Clamp(value, capture.range.Item3, capture.range.Item4);
			capture.text = textBox.Text = value.ToString(formatCulture);
			capture.owner.Save(capture.key, RuleEditor.SetRuleValue(LoadConfig(capture.key), capture.slot.Kind, capture.slot.Slot, value));
		}

		internal void OnEnterCommit(object aa, KeyEventArgs ab)
		{
			if (ab.Key == Key.Return)
			{
				CommitThreshold();
			}
		}
	}

	private sealed partial class SecondTextCapture
	{
		public TextBox textBox;

		public RangeCapture capture;

		internal void OnSecondFocusLost(object aa, KeyboardFocusChangedEventArgs ab)
		{
			CommitName();
		}

		/// <summary>
		/// Stores a changed name of the rule and shows it in the tree.
		/// </summary>
		internal void CommitName()
		{
			// The trimmed text is compared with the rule's current description, so unchanged text
			// does not save; the untrimmed text is what gets saved.
			AnalyticsConfig config = LoadConfig(capture.key);
			if (textBox.Text.Trim() == RuleEditor.DescribeSlot(config, capture.slot))
			{
				return;
			}
			capture.owner.Save(capture.key, RuleEditor.SetLineName(config, capture.slot.Kind, capture.slot.Slot, textBox.Text));
			capture.owner.RebuildTree();
		}

		internal void OnSecondEnterCommit(object aa, KeyEventArgs ab)
		{
			if (ab.Key == Key.Return)
			{
				CommitName();
			}
		}
	}

	private sealed partial class ErrorDisplayHandler
	{
		public ClipTreePanel owner;

		public string key;

		public TextBlock textBlock;

		public RuleSlot slot;

		internal void ShowCount(int aa)
		{
			owner.ShowDetectedCount(key, slot, aa);
		}

		/// <summary>
		/// The error text is set through the dispatcher, so the text block is updated on the UI
		/// thread.
		/// </summary>
		internal void ShowError(Exception aa)
		{
			ErrorTextCapture capture = new ErrorTextCapture();
			capture.handler = this;
			capture.exception = aa;
			owner.Dispatcher.BeginInvoke(new Func<string>(capture.BuildErrorText));
		}
	}

	private sealed class ErrorTextCapture
	{
		public Exception exception;

		public ErrorDisplayHandler handler;

		/// <summary>
		/// A null exception shows StringAt2. The text block is set and its new text returned.
		/// </summary>
		internal string BuildErrorText()
		{
			return handler.textBlock.Text = exception == null ? StringTable.StringAt2() : MainWindow.DescribeException(exception);
		}
	}

	private sealed class EmptyCapture
	{
	}

	private sealed partial class ButtonRowBuilder
	{
		public WrapPanel wrapPanel;

		public AnnotationCanvas parts;

		public ClipTreePanel owner;

		public string key;

		public RuleSlot slot;

		/// <summary>
		/// Rebuilds the part buttons and the actions for the active part. It runs on every drawing
		/// change, when a part is finished or chosen, and after AddPart.
		/// </summary>
		internal void RebuildButtons()
		{
			RowContext context = new RowContext();
			context.handler = this;
			wrapPanel.Children.Clear();
			IReadOnlyList<AnnotationCanvas.AnnotationPart> list = parts.Parts;
			// Part buttons appear only when there is more than one part, for recognition kinds, or
			// for the two-set kind.
			if (list.Count > 1 || slot.IsReading || slot.Kind == StringTable.Ky())
			{
				for (int index = 0; index < list.Count; index++)
				{
					ButtonClickHandler clickHandler = new ButtonClickHandler();
					clickHandler.context = context;
					clickHandler.index = index;
					Button button = new Button
					{
						Content = list[index].Label,
						Margin = new Thickness(0.0, 0.0, 6.0, 8.0),
						Padding = new Thickness(10.0, 3.0, 10.0, 3.0)
					};
					if (index == parts.Active)
					{
						button.SetResourceReference(FrameworkElement.StyleProperty, StringTable.StringAt309());
					}
					button.Click += clickHandler.OnPartButtonClicked;
					wrapPanel.Children.Add(button);
				}
				// A recognition rule can have at most 4 zones; the first add button uses the aDW
				// text and later ones the aph text.
				if (!parts.IsDrawing && slot.IsReading && list.Count < 4)
				{
					wrapPanel.Children.Add(owner.CreateButton((list.Count == 0) ? StringTable.aDW() : StringTable.aph(), OnAddPart));
				}
				if (!parts.IsDrawing && slot.Kind == StringTable.Ky())
				{
					// A second-set line can be added while fewer than 4 exist and at least one of
					// them has points.
					if (list.Count((AnnotationCanvas.AnnotationPart x) => x.Label.StartsWith(StringTable.apC(), StringComparison.Ordinal)) < 4 && list.Any((AnnotationCanvas.AnnotationPart x) => x.Label.StartsWith(StringTable.apC(), StringComparison.Ordinal) && x.Points.Count > 0))
					{
						wrapPanel.Children.Add(owner.CreateButton(StringTable.apI(), OnRemovePart));
					}
					// A first-set line can be added while fewer than 3 exist.
					if (list.Count((AnnotationCanvas.AnnotationPart x) => x.Label.StartsWith(StringTable.apc(), StringComparison.Ordinal)) < 3)
					{
						wrapPanel.Children.Add(owner.CreateButton(StringTable.api(), OnRenamePart));
					}
				}
				// A recognition rule with no zones shows only a hint and no part actions.
				if (slot.IsReading && list.Count == 0)
				{
					wrapPanel.Children.Add(CreateHint(StringTable.aDw()));
					return;
				}
			}
			// With no current part nothing further is shown.
			context.current = parts.Current;
			if (context.current == null)
			{
				return;
			}
			Border spacer = new Border
			{
				Width = 10.0
			};
			wrapPanel.Children.Add(spacer);
			// While drawing, areas get a close button (lines get none) and every part gets the eU
			// button.
			if (parts.IsDrawing)
			{
				if (!context.current.Line)
				{
					wrapPanel.Children.Add(owner.CreateButton(StringTable.QE(), OnSelectNext, true));
				}
				wrapPanel.Children.Add(owner.CreateButton(StringTable.eU(), OnRefreshSelection));
			}
			else if (context.current.Points.Count == 0)
			{
				// An empty part that is not being drawn gets one button, whose text depends on
				// whether it is a line.
				wrapPanel.Children.Add(owner.CreateButton(context.current.Line ? StringTable.apJ() : StringTable.aDW(), OnDeleteCurrent, true));
			}
			else
			{
				// A drawn part can have its points cleared on the canvas.
				wrapPanel.Children.Add(owner.CreateButton(StringTable.aGK(), OnDeleteAll));
				// A remove button appears for recognition zones and for two-set parts other than
				// code 0, and other than code 10 while it is the only second-set line.
				if (slot.IsReading || (slot.Kind == StringTable.Ky() && context.current.Code != 0 && (context.current.Code != 10 || list.Count((AnnotationCanvas.AnnotationPart x) => x.Label.StartsWith(StringTable.apC(), StringComparison.Ordinal)) != 1)))
				{
					wrapPanel.Children.Add(owner.CreateButton(StringTable.Ji() + ((context.current.Label.Length > 0) ? context.current.Label.ToLower(formatCulture) : StringTable.apj()), context.ClearPart));
				}
			}
		}

		internal void OnAddPart()
		{
			owner.AddPart(key, slot, false, false);
		}

		internal void OnRemovePart()
		{
			owner.AddPart(key, slot, false, true);
		}

		internal void OnRenamePart()
		{
			owner.AddPart(key, slot, true, false);
		}

		internal void OnSelectNext()
		{
			parts.TryCloseCurrent();
		}

		/// <summary>
		/// While a rule is pending, this drops it and returns to the camera row; otherwise it
		/// redraws the shown detail from the store, dropping unsaved drawing.
		/// </summary>
		internal void OnRefreshSelection()
		{
			if (owner.pendingFrame.HasValue)
			{
				owner.pendingFrame = null;
				owner.RebuildTree();
				owner.SelectItem(key, null);
				return;
			}
			owner.ShowDetail(owner.pendingKey);
		}

		/// <summary>
		/// Points are cleared on the canvas only; nothing is saved until the part is finished
		/// again.
		/// </summary>
		internal void OnDeleteCurrent()
		{
			parts.ClearCurrent();
			RebuildButtons();
		}

		internal void OnDeleteAll()
		{
			parts.ClearCurrent();
			RebuildButtons();
		}

		internal void OnPartChosen(int aa)
		{
			RebuildButtons();
		}
	}

	private sealed partial class RowContext
	{
		public AnnotationCanvas.AnnotationPart current;

		public ButtonRowBuilder handler;

		/// <summary>
		/// Removes the current part's points from the rule and shows the rule again.
		/// </summary>
		internal void ClearPart()
		{
			// Removes the part's shape from the store by its code, then rebuilds the tree and the
			// shown detail from storage.
			ClipTreePanel owner = handler.owner;
			owner.Save(handler.key, RuleEditor.ClearRule(LoadConfig(handler.key), handler.slot.Kind, handler.slot.Slot, current.Code));
			owner.RebuildTree();
			owner.ShowDetail(owner.pendingKey);
		}
	}

	private sealed class ButtonClickHandler
	{
		public int index;

		public RowContext context;

		/// <summary>
		/// Makes the clicked part the active one and redraws the buttons, so the highlight follows
		/// it.
		/// </summary>
		internal void OnPartButtonClicked(object aa, RoutedEventArgs ab)
		{
			context.handler.parts.SetActive(index);
			context.handler.RebuildButtons();
		}
	}

	private sealed class PartsCapture
	{
		public List<AnnotationCanvas.AnnotationPart> parts;
	}

	private sealed class ExcludeCodeFilter
	{
		public int code;

		internal bool IsNotCode(AnnotationCanvas.AnnotationPart aa)
		{
			return aa.Code != code;
		}
	}

	private sealed class ExcludeCodeFilterAlt
	{
		public int code;

		internal bool IsNotCodeAlt(AnnotationCanvas.AnnotationPart aa)
		{
			return aa.Code != code;
		}
	}

	private sealed class ExcludeCodeFilterThird
	{
		public int code;

		internal bool IsNotCodeThird(AnnotationCanvas.AnnotationPart aa)
		{
			return aa.Code != code;
		}
	}

	private sealed class ComboCapture
	{
		public ClipTreePanel owner;

		public string key;

		public Button button;

		public bool isReading;

		public ComboBox comboBox;
	}

	private sealed partial class SelectedCameraFilter
	{
		public List<CheckBox> checkBoxes;

		public ClipTreePanel owner;

		public string key;

		public HashSet<int> selectedTags;

		public int[] tagArray;

		public RuleSlot slot;

		/// <summary>
		/// Stores the checked classes as the rule's classes.
		/// </summary>
		internal void SaveClasses()
		{
			// Several boxes can share a class, so the tags are made distinct before being saved.
			int[] chosen = checkBoxes.Where(box => box.IsChecked.GetValueOrDefault()).Select(box => (int)box.Tag).Distinct().ToArray();
			owner.Save(key, RuleEditor.SetRuleClasses(LoadConfig(key), slot.Kind, slot.Slot, chosen));
		}

		/// <summary>
		/// True for a checked box whose class is not in the allowed row; these are what the count
		/// button reports.
		/// </summary>
		internal bool IsSelectedUnlisted(CheckBox aa)
		{
			if (aa.IsChecked.GetValueOrDefault())
			{
				return !tagArray.Contains((int)aa.Tag);
			}
			return false;
		}
	}

	private sealed class ToggleAllHandler
	{
		public int tag;

		public CheckBox allBox;

		public SelectedCameraFilter filter;

		public Func<CheckBox, bool> predicate;

		internal void OnToggleAll(bool aa)
		{
			// Copies this box's state to the other boxes of its class. Their own handlers then
			// copy it back, which raises no further change because the states already match; after
			// that the classes are saved.
			foreach (CheckBox item in filter.checkBoxes.Where(predicate ??= HasOtherTag))
			{
				item.IsChecked = allBox.IsChecked;
			}
			filter.SaveClasses();
		}

		internal bool HasOtherTag(CheckBox aa)
		{
			return (int)aa.Tag == tag && aa != allBox;
		}
	}

	private sealed class CountLabelUpdater
	{
		public Button button;

		public SelectedCameraFilter filter;

		internal void UpdateCountLabel()
		{
			// Counts distinct checked classes outside the allowed list: with classes 0 and 2
			// allowed and 0 and 5 checked, the count is 1 and the label is apL, 1, aKw; a count of
			// 0 shows apk.
			int count = filter.checkBoxes.Where(filter.IsSelectedUnlisted).Select((CheckBox box) => (int)box.Tag).Distinct().Count();
			button.Content = (count <= 0) ? StringTable.apk() : $"{StringTable.apL()}{count}{StringTable.aKw()}";
		}
	}

	private sealed class EmptyHandler
	{
	}

	private sealed class PayloadSource
	{
		public Func<CancellationToken, Task<byte[]?>>? loader;

		public int requestId;

		public CameraTileStream cache;

		/// <summary>
		/// With no tile loader the stream gets null from here.
		/// </summary>
		internal async Task<byte[]?> LoadBytesAsync(CancellationToken aa)
		{
			if (loader == null)
			{
				return null;
			}
			return await loader(aa);
		}

		internal int GetRequestId()
		{
			return requestId;
		}

		/// <summary>
		/// The request id argument is not used; a null frame from the stream is raised as the BBI
		/// message.
		/// </summary>
		internal async Task<byte[]> LoadPayloadAsync(int aa, CancellationToken ab)
		{
			return (await cache.FetchFrameAsync(ab, false, true)) ?? throw new InvalidOperationException(StringTable.BBI());
		}
	}

	private sealed class CaptureIdState
	{
		public Guid captureId;

		public int index;
	}

	private sealed class CaptureIdStateAlt
	{
		public Guid captureId;

		public int index;
	}

	private sealed class CaptureIdStateThird
	{
		public Guid captureId;

		public int index;
	}

	private struct PartsList
	{
		public List<AnnotationCanvas.AnnotationPart> parts;
	}
}
