/*
 * Gives WPF DataGrids a shared look and sizing behaviour, and keeps bound collections and a paged
 * search filter in step with fresh data. ApplyDataGridStyles is the entry point: it fixes row
 * heights, builds header, row and cell styles, and wires column auto-sizing, star-column fitting,
 * row numbering and height capping to the grid's own events, so it is meant to run once per grid.
 * Measured widths live in a static dictionary keyed by the grid's full header list, and weak
 * tables mark columns the user resized and star columns' measured minimums without keeping those
 * columns alive. SyncCollection reconciles an ObservableCollection with new items by key, and
 * PagedFilterView uses it while it filters attached items controls by a parsed query and cuts the
 * matches into pages of 200.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;

namespace Support;

internal static class DataGridHelper
{
	/// <summary>
	/// One sealed template shared by every styled grid: a Border whose background, brush and
	/// thickness are template-bound to the cell, holding a vertically centred ContentPresenter.
	/// </summary>
	private static readonly ControlTemplate CellTemplate = CreateCellTemplate();

	/// <summary>
	/// Auto-sized widths keyed by BuildColumnKey, so a grid with the same header list reuses them
	/// when it loads again; nothing here removes entries.
	/// </summary>
	private static readonly Dictionary<string, double> StoredColumnWidths = new Dictionary<string, double>();

	/// <summary>
	/// A column listed here was dragged by the user, so IsAutoSizeCandidate skips it; a
	/// double-click on its gripper removes it again.
	/// </summary>
	private static readonly ConditionalWeakTable<DataGridColumn, object> UserResizedColumns = new ConditionalWeakTable<DataGridColumn, object>();

	/// <summary>
	/// Holds, boxed as double, the measured content width of a star column; FitColumnsToWidth never
	/// gives that column less than this.
	/// </summary>
	private static readonly ConditionalWeakTable<DataGridColumn, object> StarColumnMinWidths = new ConditionalWeakTable<DataGridColumn, object>();

	/// <summary>
	/// Star widths set aside while a column is dragged, restored on DragCompleted; while a column
	/// is in here FitColumnsToWidth leaves its MaxWidth unbounded.
	/// </summary>
	private static readonly Dictionary<DataGridColumn, DataGridLength> SuspendedStarWidths = new Dictionary<DataGridColumn, DataGridLength>();

	/// <summary>
	/// Keyed by type and property name; a name the type lacks caches a null PropertyInfo, so later
	/// lookups stay cheap and resolve to null.
	/// </summary>
	private static readonly ConcurrentDictionary<(Type, string), PropertyInfo> PropertyCache = new ConcurrentDictionary<(Type, string), PropertyInfo>();

	public const double DefaultRowHeight = 26.0;

	public const double CompactSpacing = 8.0;

	/// <summary>
	/// The same 14 pixels the width measurements add to each measured column.
	/// </summary>
	private const double CellEdgePadding = 14.0;

	public const string StatusTag = "STT";

	/// <summary>
	/// Parsed from XAML text when the type initializes, so malformed markup fails the whole class's
	/// static setup rather than a single call.
	/// </summary>
	private static readonly ControlTemplate RowTemplate = (ControlTemplate)XamlReader.Parse(StringTable.aes());

	private static readonly Style MutedInRowStyle = CreateMutedInRowStyle();

	/// <summary>
	/// Attached to each DataGridRow; the row-number column's cells bind to it through a
	/// FindAncestor binding.
	/// </summary>
	public static readonly DependencyProperty RowNumberTextProperty = DependencyProperty.RegisterAttached(StringTable.aeT(), typeof(string), typeof(DataGridHelper), new PropertyMetadata(StringTable.StringAt2()));

	/// <summary>
	/// Added to every row number; SetRowNumberOffset changes it and renumbers the realized rows.
	/// </summary>
	public static readonly DependencyProperty RowNumberOffsetProperty = DependencyProperty.RegisterAttached(StringTable.aet(), typeof(int), typeof(DataGridHelper), new PropertyMetadata(0));

	/// <summary>
	/// Marks grids whose MaxHeight this helper set, so it may adjust or lift that cap later while a
	/// MaxHeight set elsewhere is left alone.
	/// </summary>
	private static readonly ConditionalWeakTable<DataGrid, object> HeightCappedGrids = new ConditionalWeakTable<DataGrid, object>();

	/// <summary>
	/// Local values on the factory outrank style setters, so elements it builds drop the 20-pixel
	/// height and side margins that the cell style gives editors.
	/// </summary>
	public static void ResetFactoryLayout(FrameworkElementFactory factory)
	{
		factory.SetValue(FrameworkElement.HeightProperty, double.NaN);
		factory.SetValue(FrameworkElement.MinHeightProperty, 0.0);
		factory.SetValue(FrameworkElement.MarginProperty, new Thickness(0.0));
	}

	/// <summary>
	/// Clears height, minimum height and margin as local values, for check boxes placed in a cell.
	/// </summary>
	public static void ResetCheckBoxLayout(CheckBox checkBox)
	{
		checkBox.Height = double.NaN;
		checkBox.MinHeight = 0.0;
		checkBox.Margin = new Thickness(0.0);
	}

	/// <summary>
	/// Pins MinWidth to a fixed pixel width so the column cannot be shrunk below it; star, auto and
	/// size-to-content widths are left alone.
	/// </summary>
	internal static void SyncMinWidthToAbsolute(DataGridColumn column)
	{
		if (column.Width.IsAbsolute)
		{
			column.MinWidth = column.Width.Value;
		}
	}

	/// <summary>
	/// Lays the grid and a centred message in one Grid cell; the message comes later, so it sits on
	/// top, and it ignores hit tests so clicks still reach the grid.
	/// </summary>
	public static Grid CreateEmptyStateGrid(DataGrid grid, string message)
	{
		TextBlock textBlock = new TextBlock
		{
			Text = message,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(14.0, 24.0, 14.0, 14.0),
			IsHitTestVisible = false
		};
		// A resource reference, so the colour follows later changes to that resource.
		textBlock.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
		((INotifyCollectionChanged)grid.Items).CollectionChanged += delegate
		{
			UpdateEmptyMessage();
		};
		// Sets the starting state; the handler above only fires on later changes.
		UpdateEmptyMessage();
		return new Grid
		{
			Children = { grid, textBlock }
		};

		void UpdateEmptyMessage()
		{
			// Items counts the view, so a filter that hides every row also shows the message.
			textBlock.Visibility = grid.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		}
	}

	public static void ApplyDataGridStyles(DataGrid grid, Style rows = null, bool autoRowHeight = false, bool highlightSelection = true)
	{
		// NaN lets rows grow with their content from a 26-pixel minimum; otherwise every row is
		// fixed at 26 pixels.
		if (autoRowHeight)
		{
			grid.RowHeight = double.NaN;
			grid.MinRowHeight = 26.0;
		}
		else
		{
			grid.RowHeight = 26.0;
			grid.MinRowHeight = 0.0;
		}
		// Columns present now and any added later both get their MinWidth pinned to a fixed width.
		foreach (DataGridColumn column in grid.Columns)
		{
			SyncMinWidthToAbsolute(column);
		}
		grid.Columns.CollectionChanged += delegate(object _, NotifyCollectionChangedEventArgs e)
		{
			IEnumerable<DataGridColumn> enumerable = e.NewItems?.OfType<DataGridColumn>();
			enumerable = enumerable ?? Array.Empty<DataGridColumn>();
			foreach (DataGridColumn item in enumerable)
			{
				SyncMinWidthToAbsolute(item);
			}
		};
		// FitColumnsToWidth is passed as the layout callback, so every width recalculation,
		// double-click autofit and finished drag refits the star columns.
		AttachColumnSizing(grid, FitColumnsToWidth);
		VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
		grid.SizeChanged += delegate
		{
			FitColumnsToWidth();
		};
		grid.Loaded += delegate
		{
			FitColumnsToWidth();
		};
		// Refits at once, then again at Loaded priority, once layout has given the newly shown
		// grid its real width.
		grid.IsVisibleChanged += delegate(object _, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue is true)
			{
				FitColumnsToWidth();
				grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FitColumnsToWidth));
			}
		};
		// A template column without an editing template has nothing to edit, so entering edit mode
		// is cancelled.
		grid.BeginningEdit += delegate(object _, DataGridBeginningEditEventArgs beginningEditEventArgs)
		{
			if (beginningEditEventArgs.Column is DataGridTemplateColumn { CellEditingTemplate: null })
			{
				beginningEditEventArgs.Cancel = true;
			}
		};
		// Only a column with a sort path over a ListCollectionView is sorted here; anything else
		// keeps the grid's own sorting.
		grid.Sorting += delegate(object _, DataGridSortingEventArgs e)
		{
			if (string.IsNullOrEmpty(e.Column.SortMemberPath) || !(CollectionViewSource.GetDefaultView(grid.ItemsSource) is ListCollectionView))
			{
				return;
			}
			e.Handled = true;
			// Flips the current arrow: ascending goes to descending, while descending or no arrow
			// yet goes to ascending.
			SortByColumn(grid, e.Column, e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending);
		};
		// Two alternation indexes, 0 and 1, feed the alternate-background trigger below.
		grid.AlternationCount = 2;
		// Based on the header style the theme supplies, so only padding and minimum height change.
		Style style = new Style(typeof(DataGridColumnHeader), grid.TryFindResource(typeof(DataGridColumnHeader)) as Style);
		style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8.0, 2.0, 8.0, 2.0)));
		style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 26.0));
		grid.ColumnHeaderStyle = style;
		// Built on rows.BasedOn rather than on rows, whose own setters and triggers are copied in
		// after the defaults below.
		Style style2 = new Style(typeof(DataGridRow), rows?.BasedOn);
		style2.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(StringTable.LV())));
		Trigger trigger = new Trigger
		{
			Property = ItemsControl.AlternationIndexProperty,
			Value = 1
		};
		trigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(StringTable.fH())));
		style2.Triggers.Add(trigger);
		style2.Setters.Add(new Setter(Control.TemplateProperty, RowTemplate));
		Trigger trigger2 = new Trigger
		{
			Property = UIElement.IsMouseOverProperty,
			Value = true
		};
		trigger2.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(StringTable.sF())));
		// Added after the alternation trigger, so hover beats the alternate background when both
		// apply.
		style2.Triggers.Add(trigger2);
		if (rows != null)
		{
			foreach (SetterBase setter in rows.Setters)
			{
				style2.Setters.Add(setter);
			}
			// Triggers from rows come last, so they win over the hover and alternation triggers
			// when they set the same property.
			foreach (TriggerBase trigger3 in rows.Triggers)
			{
				style2.Triggers.Add(trigger3);
			}
		}
		grid.RowStyle = style2;
		Style style3 = new Style(typeof(DataGridCell), grid.TryFindResource(typeof(DataGridCell)) as Style);
		style3.Setters.Add(new Setter(Control.TemplateProperty, CellTemplate));
		style3.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0)));
		// Editors inside cells get a compact 20-pixel height, side margins and centring through
		// the cell style's resources.
		Type[] array = new Type[3]
		{
			typeof(TextBox),
			typeof(PasswordBox),
			typeof(System.Windows.Controls.ComboBox)
		};
		foreach (Type type in array)
		{
			Style style4 = new Style(type, grid.TryFindResource(type) as Style);
			style4.Setters.Add(new Setter(FrameworkElement.HeightProperty, 20.0));
			style4.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
			style4.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2.0, 0.0, 2.0, 0.0)));
			style4.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			style4.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6.0, 0.0, 6.0, 0.0)));
			style3.Resources.Add(type, style4);
		}
		style3.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, new DynamicResourceExtension(SystemParameters.FocusVisualStyleKey)));
		AttachRowNumbering(grid);
		AttachMaxHeightTracking(grid);
		// With highlighting off, a selected cell keeps a transparent background and border, the
		// normal foreground, and IsOn false.
		if (!highlightSelection)
		{
			Trigger trigger4 = new Trigger
			{
				Property = DataGridCell.IsSelectedProperty,
				Value = true
			};
			trigger4.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
			trigger4.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
			trigger4.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(StringTable.En())));
			trigger4.Setters.Add(new Setter(CaltaRio.App.TextOnRed.IsOnProperty, false));
			style3.Triggers.Add(trigger4);
		}
		// Set after the last trigger: cells already shown seal the style once it is applied.
		grid.CellStyle = style3;

		void FitColumnsToWidth()
		{
			// Turns star widths into fixed pixel shares of the free width, e.g. a grid 800 wide
			// with 200 of fixed columns, a 1-pixel border each side, no cap and no row header
			// leaves 598, so stars 1 and 2 get floor(199.33)=199 and floor(398.67)=398.
			DataGridColumn[] starColumns = grid.Columns.Where((DataGridColumn c) => c.Width.IsStar).ToArray();
			// Skips grids without star columns, not yet measured, or holding any auto or
			// size-to-content column, whose widths this sum cannot know.
			if (starColumns.Length == 0 || grid.ActualWidth <= 0.0 || grid.Columns.Any((DataGridColumn c) => c.Width.IsAuto || c.Width.IsSizeToCells || c.Width.IsSizeToHeader))
			{
				return;
			}
			// A height cap or explicit height means the grid may scroll, so a vertical scroll
			// bar's width is kept free.
			bool scrollBarShown = !double.IsInfinity(grid.MaxHeight) || !double.IsNaN(grid.Height);
			double available = grid.ActualWidth - grid.Columns.Where((DataGridColumn c) => c.Width.IsAbsolute).Sum((DataGridColumn c) => c.Width.Value) - grid.BorderThickness.Left - grid.BorderThickness.Right - (scrollBarShown ? SystemParameters.VerticalScrollBarWidth : 0.0) - (grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? grid.RowHeaderActualWidth : 0.0);
			double totalStars = starColumns.Sum((DataGridColumn c) => c.Width.Value);
			foreach (DataGridColumn column in starColumns)
			{
				// Each share is raised to at least 20 pixels and to any measured content minimum.
				column.MinWidth = Math.Max(Math.Max(20.0, StarColumnMinWidths.TryGetValue(column, out object minimum) ? (double)minimum : 0.0), Math.Floor(available * column.Width.Value / totalStars));
				if (!SuspendedStarWidths.ContainsKey(column))
				{
					// A MaxWidth barely above MinWidth holds the column at its share; columns
					// frozen by a drag keep their unbounded MaxWidth.
					column.MaxWidth = column.MinWidth + 0.01;
				}
			}
		}
	}

	private static ControlTemplate CreateCellTemplate()
	{
		FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(Border));
		frameworkElementFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
		frameworkElementFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
		frameworkElementFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
		frameworkElementFactory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
		FrameworkElementFactory frameworkElementFactory2 = new FrameworkElementFactory(typeof(ContentPresenter));
		frameworkElementFactory2.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		frameworkElementFactory2.SetValue(UIElement.SnapsToDevicePixelsProperty, new TemplateBindingExtension(UIElement.SnapsToDevicePixelsProperty));
		frameworkElementFactory.AppendChild(frameworkElementFactory2);
		ControlTemplate controlTemplate = new ControlTemplate(typeof(DataGridCell));
		controlTemplate.VisualTree = frameworkElementFactory;
		// Sealed so one instance can be shared by every grid's cell style.
		controlTemplate.Seal();
		return controlTemplate;
	}

	/// <summary>
	/// Walks the realized rows and cells and, for the first visible editor, text or button in each,
	/// reports content that is clipped by the cell or sits off-centre; the same message is reported
	/// only once.
	/// </summary>
	internal static IReadOnlyList<string> CollectClippedCellMessages(DataGrid grid)
	{
		List<string> list = new List<string>();
		foreach (DataGridRow item2 in FindVisualDescendants<DataGridRow>(grid))
		{
			foreach (DataGridCell item3 in FindVisualDescendants<DataGridCell>(item2))
			{
				if (!(item3.ActualHeight <= 0.0) && item3.IsVisible)
				{
					FrameworkElement frameworkElement = FindVisualDescendants<FrameworkElement>(item3).FirstOrDefault((FrameworkElement element) => element is TextBlock or TextBox or System.Windows.Controls.ComboBox or PasswordBox or CheckBox or Button && element.IsVisible && element.ActualHeight > 0.0);
					if (frameworkElement == null)
					{
						continue;
					}
					double num;
					if (!(frameworkElement is TextBlock textBlock))
					{
						num = frameworkElement.ActualHeight;
					}
					else
					{
						Thickness margin = textBlock.Margin;
						double actualHeight = frameworkElement.ActualHeight;
						Size desiredSize = textBlock.DesiredSize;
						// A TextBlock's own extent is its desired height without margins, capped
						// at its arranged height.
						num = Math.Min(actualHeight, desiredSize.Height - margin.Top - margin.Bottom);
					}
					// The element's top relative to the cell, then its bottom and the offset of
					// its centre from the cell's centre; e.g. a 26-pixel cell with content from 2
					// to 18 has its centre 3 pixels high, which is reported as off-centre.
					double num2 = frameworkElement.TranslatePoint(new Point(0.0, 0.0), item3).Y;
					double num3 = num2 + num;
					double num4 = (num2 + num3) / 2.0 - item3.ActualHeight / 2.0;
					string text = item3.Column?.Header as string ?? StringTable.StringAt2();
					// Half a pixel of slack on each edge before content counts as clipped;
					// otherwise more than 1.5 pixels off-centre is reported.
					if (num2 < -0.5 || num3 > item3.ActualHeight + 0.5)
					{
						list.Add($"{text}{StringTable.StringAt297()}{frameworkElement.GetType().Name}{StringTable.StringAt132()}{num2.ToString(StringTable.StringAt159())}{StringTable.px()}{num3.ToString(StringTable.StringAt159())}{StringTable.aep()}{item3.ActualHeight.ToString(StringTable.StringAt159())}{StringTable.aeQ()}");
					}
					else if (Math.Abs(num4) > 1.5)
					{
						list.Add($"{text}{StringTable.StringAt297()}{frameworkElement.GetType().Name}{StringTable.StringAt132()}{num4.ToString(StringTable.aeq())}{StringTable.aeR()}");
					}
				}
			}
		}
		return list.Distinct().ToArray();
	}

	/// <summary>
	/// Keeps per-grid state in closures: the last items source, a flag that merges recalculations,
	/// text widths cached by DPI and text, and the items whose changes are watched, compared by
	/// reference.
	/// </summary>
	private static void AttachColumnSizing(DataGrid grid, Action layoutChanged)
	{
		object lastItemsSource = null;
		bool refreshPending = false;
		Dictionary<(double, string), double> measureCache = new Dictionary<(double, string), double>();
		HashSet<INotifyPropertyChanged> subscribedItems = new HashSet<INotifyPropertyChanged>(ReferenceEqualityComparer.Instance);
		// On load, stored widths are applied first and then measured again in the background.
		grid.Loaded += delegate
		{
			ApplyStoredWidths();
			SubscribeItemChanges();
			ScheduleRecalc();
		};
		((INotifyCollectionChanged)grid.Items).CollectionChanged += delegate
		{
			SubscribeItemChanges();
			ScheduleRecalc();
		};
		(DataGridColumn Column, Point Start)? dragState = null;
		// Catches clicks on a header gripper before the header handles them, to run a double-click
		// autofit or to note where a drag starts.
		grid.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
		{
			dragState = null;
			if (args.OriginalSource is not DependencyObject dependencyObject)
			{
				return;
			}
			Thumb thumb = dependencyObject as Thumb ?? FindParent<Thumb>(dependencyObject);
			DataGridColumn item = thumb == null ? null : FindParent<DataGridColumnHeader>(thumb)?.Column;
			if (item == null)
			{
				return;
			}
			// A gripper with this name acts for the visible column with the next lower
			// DisplayIndex, falling back to the header's own column.
			if (thumb.Name == StringTable.aXL())
			{
				item = (from c in grid.Columns
					where c.DisplayIndex < item.DisplayIndex && c.Visibility == Visibility.Visible
					select c).MaxBy((DataGridColumn c) => c.DisplayIndex) ?? item;
			}
			if (!item.CanUserResize)
			{
				return;
			}
			// A double-click autofits: the column counts as unresized again, a star column loses
			// its cap and measured minimum, and the measured width replaces its width in pixels;
			// the event is handled so the grid's own autofit does not run too.
			if (args.ClickCount >= 2)
			{
				args.Handled = true;
				UserResizedColumns.Remove(item);
				double? num = ComputeAutoWidth(item);
				if (num.HasValue)
				{
					double num2 = num.GetValueOrDefault();
					if (item.Width.IsStar)
					{
						item.MaxWidth = double.PositiveInfinity;
						StarColumnMinWidths.Remove(item);
					}
					ApplyWidth(item, num2);
				}
				// Refits even when nothing could be measured and the width was left as it was.
				layoutChanged();
			}
			else
			{
				dragState = (item, args.GetPosition(grid));
			}
		};
		// A press only counts as a drag once the pointer moves a full pixel sideways; releasing
		// the button first forgets it.
		grid.PreviewMouseMove += delegate(object _, MouseEventArgs args)
		{
			if (!dragState.HasValue)
			{
				return;
			}
			var (dataGridColumn2, point) = dragState.GetValueOrDefault();
			if (args.LeftButton != MouseButtonState.Pressed)
			{
				dragState = null;
			}
			else if (!(Math.Abs(args.GetPosition(grid).X - point.X) < 1.0))
			{
				dragState = null;
				// The dragged column is marked as user-sized, turned into its current pixel width
				// if it was a star column, and freed between 30 pixels and no maximum.
				UserResizedColumns.AddOrUpdate(dataGridColumn2, true);
				if (dataGridColumn2.Width.IsStar)
				{
					StarColumnMinWidths.Remove(dataGridColumn2);
					dataGridColumn2.Width = dataGridColumn2.ActualWidth;
				}
				dataGridColumn2.MinWidth = 30.0;
				dataGridColumn2.MaxWidth = double.PositiveInfinity;
				// Every other star column is frozen at its current pixel width, with its star
				// width saved, so the drag does not reflow it.
				foreach (DataGridColumn item in grid.Columns.Where((DataGridColumn c) => c.Width.IsStar && c != dataGridColumn2).ToArray())
				{
					SuspendedStarWidths[item] = item.Width;
					item.MinWidth = 40.0;
					item.MaxWidth = double.PositiveInfinity;
					item.Width = item.ActualWidth;
				}
			}
		};
		// Added with AddHandler so the drag completion bubbling up from a header gripper reaches
		// the grid; every saved star width is put back and the stars refitted.
		grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(delegate
		{
			dragState = null;
			foreach (KeyValuePair<DataGridColumn, DataGridLength> item2 in SuspendedStarWidths.ToArray())
			{
				item2.Deconstruct(out var key, out var value);
				key.Width = value;
				SuspendedStarWidths.Remove(key);
			}
			layoutChanged();
		}));

		// Joins every column's header, with non-string headers as the fallback text, and then the
		// column's own header, so a stored width applies only under the same header list.
		string BuildColumnKey(DataGridColumn column)
		{
			return string.Join(StringTable.KK(), from c in grid.Columns
				select c.Header as string ?? StringTable.StringAt2()) + StringTable.qX() + (column.Header as string);
		}

		void ApplyStoredWidths()
		{
			// Only non-star columns that still auto-size; MinWidth is lowered first so a larger
			// old minimum cannot keep the column wider than the stored width.
			foreach (DataGridColumn item in grid.Columns.Where((DataGridColumn c) => IsAutoSizeCandidate(c) && !c.Width.IsStar))
			{
				if (StoredColumnWidths.TryGetValue(BuildColumnKey(item), out var value))
				{
					item.MinWidth = Math.Min(item.MinWidth, value);
					item.Width = value;
				}
			}
		}

		// Measures a bound text column from its header and the text its binding path gives for the
		// first 1000 items, without realizing any rows.
		double? MeasureTextColumnWidth(DataGridColumn column)
		{
			if (!(column.Header is string headerText) || GetBoundPath(column) is not { Length: > 0 } path)
			{
				return null;
			}
			double pixelsPerDip = VisualTreeHelper.GetDpi(grid).PixelsPerDip;
			Typeface regularTypeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.Normal, grid.FontStretch);
			Typeface headerTypeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.SemiBold, grid.FontStretch);
			// Segments are property names or, as in "[2]", list indexes.
			string[] segments = path.Split('.', StringSplitOptions.None);
			// Header in semibold plus 12, against the widest cell text, plus 30; e.g. header 50
			// gives 62, widest text 80 wins, and the width is 110.
			return Math.Ceiling(Math.Max(MeasureMaxLineWidth(headerText, headerTypeface) + 12.0, grid.Items.Cast<object>().Take(1000).Select(ResolveText).Select(MeasureCached).DefaultIfEmpty(0.0).Max()) + 16.0 + 14.0);

			double MeasureMaxLineWidth(string value, Typeface typeface)
			{
				// Multi-line text counts by its widest line.
				return value.Split('\n', StringSplitOptions.None).Max((string line) => new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, grid.FontSize, Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace);
			}

			double MeasureCached(string text)
			{
				(double, string) key = (pixelsPerDip, text);
				// Texts are measured once per DPI and cached for later passes.
				if (!measureCache.TryGetValue(key, out var value))
				{
					measureCache[key] = (value = MeasureMaxLineWidth(text, regularTypeface));
				}
				return value;
			}

			string ResolveText(object item)
			{
				return ResolvePath(item)?.ToString() ?? StringTable.StringAt2();
			}

			// A null along the path stays null; an index outside the list, or on an object that is
			// no IList, and a property the type lacks also give null.
			object ResolvePath(object item)
			{
				foreach (string text2 in segments)
				{
					if (item == null)
					{
						continue;
					}
					if (text2.StartsWith('[') && text2.EndsWith(']') && int.TryParse(text2[1..^1], out int index))
					{
						item = (item is IList list && index >= 0 && index < list.Count) ? list[index] : null;
					}
					else
					{
						item = GetCachedProperty(item.GetType(), text2)?.GetValue(item);
					}
				}
				return item;
			}
		}

		// Measures the realized cell elements of the first 1000 items with unlimited space;
		// GetCellContent gives an element only for rows already generated.
		double? MeasureCellContentWidth(DataGridColumn column)
		{
			double num = 0.0;
			foreach (object item in grid.Items.Cast<object>().Take(1000))
			{
				if (column.GetCellContent(item) is FrameworkElement frameworkElement)
				{
					frameworkElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					num = Math.Max(num, frameworkElement.DesiredSize.Width);
				}
			}
			if (column.Header is string text)
			{
				FormattedText formattedText = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.SemiBold, grid.FontStretch), grid.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(grid).PixelsPerDip);
				num = Math.Max(num, formattedText.WidthIncludingTrailingWhitespace + 12.0);
			}
			// Null when neither cells nor a string header gave any width.
			if (!(num <= 0.0))
			{
				return Math.Ceiling(num + 16.0 + 14.0);
			}
			return null;
		}

		// Takes the larger of the two measurements, or whichever one exists.
		double? ComputeAutoWidth(DataGridColumn column)
		{
			double? num = MeasureTextColumnWidth(column);
			double? num2 = MeasureCellContentWidth(column);
			if (num.HasValue)
			{
				double valueOrDefault = num.GetValueOrDefault();
				if (num2.HasValue)
				{
					double num3 = num2.GetValueOrDefault();
					return Math.Max(valueOrDefault, num3);
				}
				return valueOrDefault;
			}
			return num2;
		}

		void ApplyWidth(DataGridColumn item, double value)
		{
			// MinWidth is lowered before Width is set so an old larger minimum cannot hold the
			// column wide, then raised to the new width so content is not cut; the width is also
			// stored for the next load.
			item.MinWidth = Math.Min(item.MinWidth, value);
			item.Width = value;
			item.MinWidth = value;
			StoredColumnWidths[BuildColumnKey(item)] = value;
		}

		void RecalculateWidths()
		{
			// Cleared first, so a change made during this pass schedules another one.
			refreshPending = false;
			if (grid.Items.Count == 0)
			{
				return;
			}
			// On a new items source widths may shrink to the new content; on the same source fixed
			// columns only grow, e.g. a 120-pixel column whose content now measures 90 keeps 120.
			bool isSourceChange = lastItemsSource != grid.ItemsSource;
			lastItemsSource = grid.ItemsSource;
			foreach (DataGridColumn item in grid.Columns.Where(IsAutoSizeCandidate))
			{
				double? num = ComputeAutoWidth(item);
				if (!num.HasValue)
				{
					continue;
				}
				double value = num.GetValueOrDefault();
				if (item.Width.IsStar)
				{
					// A star column only records its content width as a floor, unless it trims
					// with an ellipsis and may run narrower.
					if (!HasEllipsisTrimming(item))
					{
						StarColumnMinWidths.AddOrUpdate(item, value);
					}
					continue;
				}
				if (!isSourceChange && item.Width.IsAbsolute)
				{
					value = Math.Max(value, item.Width.Value);
				}
				ApplyWidth(item, value);
			}
			layoutChanged();
		}

		// Bursts of item and collection changes merge into a single pass at Background priority.
		void ScheduleRecalc()
		{
			if (refreshPending)
			{
				return;
			}
			refreshPending = true;
			grid.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(RecalculateWidths));
		}

		void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ScheduleRecalc();
		}

		void SubscribeItemChanges()
		{
			// Only the first 1000 items are watched, like the measurements; items that left are
			// unsubscribed and new ones subscribed once each.
			HashSet<object> currentItems = grid.Items.Cast<object>().Take(1000).OfType<INotifyPropertyChanged>().ToHashSet<object>(ReferenceEqualityComparer.Instance);
			foreach (INotifyPropertyChanged item in subscribedItems.Where((INotifyPropertyChanged item) => !currentItems.Contains(item)).ToArray())
			{
				item.PropertyChanged -= OnItemPropertyChanged;
				subscribedItems.Remove(item);
			}
			foreach (INotifyPropertyChanged newItem in currentItems.Cast<INotifyPropertyChanged>())
			{
				if (subscribedItems.Add(newItem))
				{
					newItem.PropertyChanged += OnItemPropertyChanged;
				}
			}
		}
	}

	/// <summary>
	/// Looks up a public instance property by name through the cache.
	/// </summary>
	private static PropertyInfo GetCachedProperty(Type type, string propertyName)
	{
		return PropertyCache.GetOrAdd((type, propertyName), ((Type Type, string Property) key) => key.Type.GetProperty(key.Property));
	}

	/// <summary>
	/// Debounces typing: each keystroke restarts a 120 ms timer, and when it fires it stops itself,
	/// sets the highlight query, refreshes the view after committing edits, then runs after.
	/// </summary>
	public static void AttachSearchBox(TextBox searchBox, DataGrid grid, Action after = null)
	{
		DispatcherTimer filterTimer = new DispatcherTimer(DispatcherPriority.Input, grid.Dispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(120.0)
		};
		filterTimer.Tick += delegate
		{
			filterTimer.Stop();
			SearchHighlighter.SetSearchQuery(grid, searchBox.Text);
			RefreshView(grid);
			after?.Invoke();
		};
		searchBox.TextChanged += delegate
		{
			filterTimer.Stop();
			filterTimer.Start();
		};
	}

	/// <summary>
	/// Gives the grid a row menu acting on the selected row: the first item runs action. The
	/// second runs other; with otherApplies, only the item that applies to the row is shown (other
	/// where it returns true), without it both are. A double click on a row runs open.
	/// </summary>
	public static void AttachRowActions<T>(DataGrid grid, string label, Func<T, Task> action, string otherLabel, Func<T, bool> otherApplies, Func<T, Task> other, Func<T, Task> open) where T : class
	{
		// A fixed label is wrapped into a per-row function; a null label stays null.
		AttachRowMenu(grid, label, action, otherLabel == null ? null : _ => otherLabel, otherApplies, other, open);
	}

	private static void AttachRowMenu<T>(DataGrid grid, string label, Func<T, Task> action, Func<T, string> otherLabel, Func<T, bool> otherApplies, Func<T, Task> other, Func<T, Task> open) where T : class
	{
		// Uses the grid's existing context menu if it has one and appends the items to it.
		ContextMenu menu = grid.ContextMenu ?? (grid.ContextMenu = new ContextMenu());
		MenuItem first = AddMenuItem(label, action);
		MenuItem second = AddMenuItem(null, other);
		grid.ContextMenuOpening += delegate(object _, ContextMenuEventArgs e)
		{
			// No selected row, no menu.
			if (!(grid.SelectedItem is T row))
			{
				e.Handled = true;
				return;
			}
			// With otherApplies the two items exclude each other, e.g. a row it rejects shows only
			// the first item; without it the first item is always shown.
			bool otherShown = other != null && (otherApplies == null || otherApplies(row));
			if (first != null)
			{
				first.Visibility = otherApplies != null && otherShown ? Visibility.Collapsed : Visibility.Visible;
			}
			if (second != null)
			{
				second.Header = otherLabel?.Invoke(row);
				second.Visibility = otherShown ? Visibility.Visible : Visibility.Collapsed;
			}
		};
		if (open != null)
		{
			grid.MouseDoubleClick += async delegate(object _, MouseButtonEventArgs e)
			{
				// The row under the pointer is found through the visual parents, so double-clicks
				// outside a row do nothing.
				if (e.OriginalSource is Visual source && FindParent<DataGridRow>(source)?.Item is T row)
				{
					e.Handled = true;
					await open(row);
				}
			};
		}

		// No item is made when run is null; the click reads the selection at click time, not when
		// the menu opened.
		MenuItem AddMenuItem(string header, Func<T, Task> run)
		{
			if (run == null)
			{
				return null;
			}
			MenuItem item = new MenuItem { Header = header };
			item.Click += async delegate
			{
				if (grid.SelectedItem is T row)
				{
					await run(row);
				}
			};
			menu.Items.Add(item);
			return item;
		}
	}

	/// <summary>
	/// Same as AttachRowActions.
	/// </summary>
	public static void AddRowMenu<T>(DataGrid grid, string label, Func<T, Task> action, string otherLabel, Func<T, bool> otherApplies, Func<T, Task> other, Func<T, Task> open) where T : class
	{
		AttachRowActions(grid, label, action, otherLabel, otherApplies, other, open);
	}

	/// <summary>
	/// The same menu without a double-click action.
	/// </summary>
	public static void AttachRowMenu<T>(DataGrid grid, string label, Func<T, Task> action, Func<T, string> otherLabel, Func<T, bool> otherApplies, Func<T, Task> other) where T : class
	{
		AttachRowMenu(grid, label, action, otherLabel, otherApplies, other, null);
	}

	/// <summary>
	/// Brings target in line with items, matched by key, in the items' order, so the bound view
	/// and its filter stay attached. A row whose key is still listed stays where replace is false
	/// and it takes the new values through IHandler&lt;T&gt;.CopyFrom, so its selection survives;
	/// otherwise the new item takes its place. Rows no longer listed are removed.
	/// </summary>
	public static void SyncCollection<T>(ObservableCollection<T> target, IEnumerable<T> items, Func<T, object> key, bool replace)
	{
		// The new items are read once, since key is called on them more than once.
		List<T> wanted = items.ToList();
		HashSet<object> keys = new HashSet<object>(wanted.Select(key));
		// Walks backwards so removals do not shift rows not yet visited.
		for (int i = target.Count - 1; i >= 0; i--)
		{
			if (!keys.Contains(key(target[i])))
			{
				target.RemoveAt(i);
			}
		}
		// Keys must not be null, since Dictionary rejects a null key; where the target holds a key
		// twice, the first row wins.
		Dictionary<object, T> existing = new Dictionary<object, T>();
		foreach (T item in target)
		{
			existing.TryAdd(key(item), item);
		}
		// After step i, target[0..i] matches wanted[0..i]; e.g. target [A,B,C] and wanted [c,a]: B
		// is removed, C moves to the front taking c's values, A follows with a's, giving [C,A].
		for (int i = 0; i < wanted.Count; i++)
		{
			T item = wanted[i];
			if (!existing.Remove(key(item), out T old))
			{
				// A key not held, or listed a second time after its row was already used, gets the
				// new item inserted at its place.
				target.Insert(i, item);
				continue;
			}
			if (!replace && !ReferenceEquals(old, item) && old is IHandler<T> handler)
			{
				handler.CopyFrom(item);
				item = old;
			}
			// The kept row is moved into place; with replace, or a row that cannot copy values,
			// the new item is then written over it.
			int at = target.IndexOf(old);
			if (at != i)
			{
				target.Move(at, i);
			}
			if (!ReferenceEquals(target[i], item))
			{
				target[i] = item;
			}
		}
		// Rows left over under a key listed once but held twice.
		while (target.Count > wanted.Count)
		{
			target.RemoveAt(target.Count - 1);
		}
	}

	public static void UpdateCollection<T>(ObservableCollection<T> target, IEnumerable<T> items, Func<T, object> key, bool replace)
	{
		SyncCollection(target, items, key, replace);
	}

	/// <summary>
	/// Looks only at the element style's direct setters, not its triggers or base style.
	/// </summary>
	private static bool HasEllipsisTrimming(DataGridColumn column)
	{
		if (column is DataGridTextColumn dataGridTextColumn && dataGridTextColumn.ElementStyle is { } style)
		{
			return style.Setters.OfType<Setter>().Any((Setter setter) => (object)setter.Property == TextBlock.TextTrimmingProperty && setter.Value is TextTrimming textTrimming && textTrimming == TextTrimming.CharacterEllipsis);
		}
		return false;
	}

	/// <summary>
	/// Starts at the parent, so element itself never matches.
	/// </summary>
	private static T FindParent<T>(DependencyObject element) where T : DependencyObject
	{
		for (DependencyObject parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
		{
			if (parent is T match)
			{
				return match;
			}
		}
		return null;
	}

	public static void SortByColumn(DataGrid grid, DataGridColumn column, ListSortDirection direction)
	{
		if (!(CollectionViewSource.GetDefaultView(grid.ItemsSource) is ListCollectionView listCollectionView))
		{
			return;
		}
		// A ListCollectionView does not allow sorting while an add or edit is still open, so
		// pending edits are committed first.
		CommitPendingEdits(grid);
		// Only the sorted column keeps a sort arrow.
		foreach (DataGridColumn other in grid.Columns)
		{
			if (other != column)
			{
				other.SortDirection = null;
			}
		}
		listCollectionView.SortDescriptions.Clear();
		// One comparer on the column's sort path, compared in natural order, replaces any sort
		// descriptions.
		listCollectionView.CustomSort = new PathComparer(column.SortMemberPath, direction);
		column.SortDirection = direction;
	}

	public static void RefreshView(DataGrid grid)
	{
		CommitPendingEdits(grid);
		// GetDefaultView gives null for a null items source, so a grid without items is left
		// alone.
		CollectionViewSource.GetDefaultView(grid.ItemsSource)?.Refresh();
	}

	private static void CommitPendingEdits(DataGrid grid)
	{
		// Commits the grid's row edit, then any add or edit the view still has open.
		grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
		if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is IEditableCollectionView editableCollectionView)
		{
			if (editableCollectionView.IsAddingNew)
			{
				editableCollectionView.CommitNew();
			}
			if (editableCollectionView.IsEditingItem)
			{
				editableCollectionView.CommitEdit();
			}
		}
	}

	internal static Style MutedInRow => MutedInRowStyle;

	private static Style CreateMutedInRowStyle()
	{
		// Based on the application's implicit TextBlock style, if there is an application; IsOn
		// switches the foreground to a second resource.
		Style style = new Style(
			typeof(TextBlock),
			System.Windows.Application.Current?.TryFindResource(typeof(TextBlock)) as Style
		);

		style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.StringAt17())));
		Trigger item = new Trigger
		{
			Property = CaltaRio.App.TextOnRed.IsOnProperty,
			Value = true
		};
		item.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(StringTable.sm())));
		style.Triggers.Add(item);
		return style;
	}

	public static void SetRowNumberOffset(DataGrid grid, int offset)
	{
		// Renumbers only when the offset really changes.
		if ((int)grid.GetValue(RowNumberOffsetProperty) != offset)
		{
			grid.SetValue(RowNumberOffsetProperty, offset);
			UpdateRowNumbers(grid);
		}
	}

	private static void AttachRowNumbering(DataGrid grid)
	{
		// Rows get their number when they are generated or reused.
		grid.LoadingRow += delegate(object _, DataGridRowEventArgs e)
		{
			e.Row.SetValue(RowNumberTextProperty, GetRowNumberText(grid, e.Row));
		};
		((INotifyCollectionChanged)grid.Items).CollectionChanged += delegate
		{
			// Renumbers at Loaded priority and again at Background, after the containers have
			// caught up with the change.
			grid.Dispatcher.BeginInvoke(new Action(() => UpdateRowNumbers(grid)), DispatcherPriority.Loaded);
			grid.Dispatcher.BeginInvoke(new Action(() => UpdateRowNumbers(grid)), DispatcherPriority.Background);
		};
		if (grid.IsLoaded)
		{
			EnsureRowNumberColumn();
			return;
		}
		grid.Loaded += delegate
		{
			EnsureRowNumberColumn();
		};

		// Adds the number column once, at the front, unless a column already has either of the two
		// reserved headers.
		void EnsureRowNumberColumn()
		{
			if (grid.Columns.Any(delegate(DataGridColumn c)
			{
				string header = c.Header as string;
				return header == StringTable.StringAt256() || header == StringTable.qX();
			}))
			{
				return;
			}
			FrameworkElementFactory factory = new FrameworkElementFactory(typeof(TextBlock));
			factory.SetBinding(TextBlock.TextProperty, new Binding
			{
				Path = new PropertyPath(RowNumberTextProperty),
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
			});
			factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			factory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			factory.SetValue(FrameworkElement.StyleProperty, MutedInRowStyle);
			DataGridTemplateColumn column = new DataGridTemplateColumn
			{
				Header = StringTable.StringAt256(),
				CellTemplate = new DataTemplate
				{
					VisualTree = factory
				},
				Width = 56.0,
				MinWidth = 44.0,
				CanUserSort = false,
				IsReadOnly = true
			};
			grid.Columns.Insert(0, column);
			column.DisplayIndex = 0;
		}
	}

	private static string GetRowNumberText(DataGrid grid, DataGridRow row)
	{
		int index = row.GetIndex();
		// A row not in the list and a row holding an IChannelSelection get the fallback text.
		if (index < 0 || row.Item is IChannelSelection)
		{
			return StringTable.StringAt2();
		}
		int num = 0;
		// Leading IChannelSelection rows take no number; e.g. with offset 0 and items [S, r, S,
		// r2], r2 at index 3 has 2 of them before it and shows 2.
		for (int i = 0; i < index && i < grid.Items.Count && grid.Items[i] is IChannelSelection; i++)
		{
			num++;
		}
		return ((int)grid.GetValue(RowNumberOffsetProperty) + index - num + 1).ToString(StringTable.Kl(), CultureInfo.GetCultureInfo(StringTable.jx()));
	}

	/// <summary>
	/// Only realized rows are visited; the others get their number from LoadingRow.
	/// </summary>
	private static void UpdateRowNumbers(DataGrid grid)
	{
		foreach (DataGridRow item in FindVisualDescendants<DataGridRow>(grid))
		{
			item.SetValue(RowNumberTextProperty, GetRowNumberText(grid, item));
		}
	}

	/// <summary>
	/// Caps the grid's height to the space its scrolling or stacking host leaves, so the grid
	/// scrolls by itself instead of growing.
	/// </summary>
	private static void AttachMaxHeightTracking(DataGrid grid)
	{
		FrameworkElement observedContainer = null;
		grid.Loaded += delegate
		{
			grid.Dispatcher.BeginInvoke(new Action(UpdateMaxHeight), DispatcherPriority.Loaded);
		};
		grid.IsVisibleChanged += delegate(object _, DependencyPropertyChangedEventArgs args)
		{
			object newValue = args.NewValue;
			if (newValue is bool && (bool)newValue)
			{
				grid.Dispatcher.BeginInvoke(new Action(UpdateMaxHeight), DispatcherPriority.Loaded);
			}
		};

		void UpdateMaxHeight()
		{
			// Skips hidden grids and grids with an explicit Height.
			if (!grid.IsLoaded || !grid.IsVisible || !double.IsNaN(grid.Height))
			{
				return;
			}
			// A finite MaxHeight this helper did not set belongs to someone else and is left
			// alone.
			if (!double.IsInfinity(grid.MaxHeight) && !HeightCappedGrids.TryGetValue(grid, out _))
			{
				return;
			}
			FrameworkElement container = (FrameworkElement)FindAncestor<ScrollViewer>(grid) ?? Window.GetWindow(grid);
			if (container == null)
			{
				return;
			}
			// Follows the nearest ScrollViewer or the window, moving the size handler when that
			// container changes.
			if (container != observedContainer)
			{
				if (observedContainer != null)
				{
					observedContainer.SizeChanged -= OnContainerSizeChanged;
				}
				observedContainer = container;
				container.SizeChanged += OnContainerSizeChanged;
			}
			// In a host that bounds the grid already, any cap set here is lifted.
			if (!IsInUnboundedHost(grid, container))
			{
				if (HeightCappedGrids.TryGetValue(grid, out _))
				{
					grid.MaxHeight = double.PositiveInfinity;
					HeightCappedGrids.Remove(grid);
				}
				return;
			}
			double available;
			if (container is ScrollViewer scrollViewer)
			{
				// A ScrollViewer leaves its viewport less 24; a window leaves its height below the
				// grid's top less 90, e.g. 700 high with the grid at 150 gives 460.
				available = scrollViewer.ViewportHeight - 24.0;
			}
			else
			{
				double top = Math.Max(0.0, grid.TranslatePoint(new Point(0.0, 0.0), container).Y);
				available = container.ActualHeight - top - 90.0;
			}
			available = Math.Max(156.0, Math.Floor(available));
			// Math.Max passes NaN through, so an unmeasured container stops here.
			if (double.IsNaN(available) || available <= 0.0)
			{
				return;
			}
			// Half a pixel of slack keeps repeated size changes from setting the same cap again.
			if (Math.Abs(grid.MaxHeight - available) > 0.5)
			{
				grid.MaxHeight = available;
				HeightCappedGrids.AddOrUpdate(grid, new object());
			}
		}

		void OnContainerSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (e.HeightChanged)
			{
				UpdateMaxHeight();
			}
		}
	}

	/// <summary>
	/// Walks up from the element: a vertical StackPanel or a ScrollContentPresenter on the way
	/// gives unlimited height; otherwise the answer is whether the container is a ScrollViewer.
	/// </summary>
	private static bool IsInUnboundedHost(DependencyObject element, FrameworkElement container)
	{
		DependencyObject parent;
		while ((parent = VisualTreeHelper.GetParent(element)) != null && parent != container)
		{
			if (parent is StackPanel stackPanel && stackPanel.Orientation == Orientation.Vertical)
			{
				return true;
			}
			if (parent is ScrollContentPresenter)
			{
				return true;
			}
			element = parent;
		}
		return container is ScrollViewer;
	}

	private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
	{
		for (DependencyObject parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
		{
			if (parent is T match)
			{
				return match;
			}
		}
		return null;
	}

	internal static string GetBoundPath(DataGridColumn column)
	{
		// Only a plain Binding gives a path; other columns and binding kinds give null.
		if (column is DataGridBoundColumn boundColumn && boundColumn.Binding is Binding binding)
		{
			return binding.Path?.Path;
		}
		return null;
	}

	/// <summary>
	/// A column auto-sizes only with a string header, a non-empty bound path, and no user resize.
	/// </summary>
	internal static bool IsAutoSizeCandidate(DataGridColumn column)
	{
		if (column.Header is string)
		{
			string path = GetBoundPath(column);
			if (path != null && path.Length > 0)
			{
				return !UserResizedColumns.TryGetValue(column, out _);
			}
		}
		return false;
	}

	/// <summary>
	/// Lazy, depth-first and in tree order, walking the whole subtree and yielding matches nested
	/// inside other matches too.
	/// </summary>
	private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
	{
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(root, i);
			if (child is T match)
			{
				yield return match;
			}
			foreach (T descendant in FindVisualDescendants<T>(child))
			{
				yield return descendant;
			}
		}
	}

	/// <summary>
	/// Sorts rows by a dotted property path in natural order, negating the comparison for
	/// descending order.
	/// </summary>
	private sealed class PathComparer : IComparer
	{
		private ListSortDirection direction;

		private readonly string[] segments;

		public PathComparer(string path, ListSortDirection direction)
		{
			this.direction = direction;
			segments = path.Split('.', StringSplitOptions.None);
		}

		public int Compare(object x, object y)
		{
			int result = global::CaltaRio.Core.NaturalOrder.Instance.Compare(ResolvePath(x), ResolvePath(y));
			if (direction != ListSortDirection.Ascending)
			{
				return -result;
			}
			return result;
		}

		private object ResolvePath(object item)
		{
			foreach (string segment in segments)
			{
				// Property names only; unlike the width measurement, index segments are not
				// resolved here and give null.
				item = item == null ? null : GetCachedProperty(item.GetType(), segment)?.GetValue(item);
			}
			return item;
		}
	}

	private sealed class FuncValueConverter<T> : IValueConverter where T : class
	{
		private Func<T, object> convert;

		public FuncValueConverter(Func<T, object> value)
		{
			convert = value;
		}

		/// <summary>
		/// Values that are not a T convert to null; ConvertBack leaves the source untouched.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (!(value is T item))
			{
				return null;
			}
			return convert(item);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}
}

/// <summary>
/// A search box over the rows of one items control: a row stays visible while every token of
/// the box's text is found in its terms (accents, case and punctuation aside). Paged, the
/// visible rows are cut into pages the bar steps through; with highlight, the matches in the
/// rows' text are marked.
/// </summary>
internal sealed class PagedFilterView<T> where T : class
{
	/// <summary>
	/// Rows per page when paging is on.
	/// </summary>
	private const int PageSize = 200;

	private readonly ObservableCollection<T> items;
	private readonly Func<T, object> key;
	private readonly Func<T, string[]> terms;
	private readonly bool paged;
	private readonly bool highlight;
	// Terms are indexed once per row, so a keystroke never re-normalizes them.
	private readonly Dictionary<T, DeviceDiscovery.SearchTerms> index = new(ReferenceEqualityComparer.Instance);
	private readonly Button previous = new() { Content = "<", MinWidth = 28, Margin = new Thickness(6, 0, 0, 0) };
	private readonly Button next = new() { Content = ">", MinWidth = 28, Margin = new Thickness(4, 0, 0, 0) };
	private readonly TextBlock pageText = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
	private readonly List<ItemsControl> controls = new();
	/// <summary>
	/// Rows on the current page; the items filter admits exactly these.
	/// </summary>
	private HashSet<T> shown = new();
	private IReadOnlyList<T> matching = Array.Empty<T>();
	private int page;
	/// <summary>
	/// Set while a re-filter is queued, so a burst of collection changes queues one.
	/// </summary>
	private bool pending;

	public PagedFilterView(ObservableCollection<T> items, Func<T, object> key, Func<T, string[]> terms, bool paged, bool highlight)
	{
		this.items = items;
		this.key = key;
		this.terms = terms;
		this.paged = paged;
		this.highlight = highlight;
		DockPanel bar = new();
		if (paged)
		{
			// Docked right in this order, the pager reads text, then "<", then ">" from left to
			// right, and the search box, added last, fills the rest.
			DockPanel.SetDock(next, Dock.Right);
			DockPanel.SetDock(previous, Dock.Right);
			DockPanel.SetDock(pageText, Dock.Right);
			bar.Children.Add(next);
			bar.Children.Add(previous);
			bar.Children.Add(pageText);
			previous.Click += (_, _) => ShowPage(page - 1);
			next.Click += (_, _) => ShowPage(page + 1);
		}
		bar.Children.Add(Filter);
		Bar = bar;
		// A new query starts again from the first page.
		Filter.TextChanged += (_, _) => Apply(0);
		// A sync changes the collection row by row; the rows are filtered again once it is done.
		items.CollectionChanged += (_, _) =>
		{
			if (!pending)
			{
				pending = true;
				bar.Dispatcher.BeginInvoke(new Action(() =>
				{
					pending = false;
					// Re-filters on the page being shown, which Apply clamps if it no longer
					// exists.
					Apply(page);
				}));
			}
		};
		Apply(0);
	}

	/// <summary>The search box with the pager beside it.</summary>
	public FrameworkElement Bar { get; }

	public TextBox Filter { get; } = new() { VerticalContentAlignment = VerticalAlignment.Center };

	/// <summary>Whether the box holds a query, so an empty result is a search result.</summary>
	public bool Filtered => !DeviceDiscovery.SearchQuery.Parse(Filter.Text).IsEmpty;

	/// <summary>Every row the query admits, on all pages, in the collection's order.</summary>
	public IReadOnlyList<T> Matching => matching;

	/// <summary>Raised after the visible rows changed.</summary>
	public event Action Changed;

	/// <summary>Filters the control's rows, also under an items source it is given later.</summary>
	public void Attach(ItemsControl control)
	{
		controls.Add(control);
		// The predicate checks membership in shown, so Apply only has to refresh.
		control.Items.Filter = item => item is T row && shown.Contains(row);
		if (highlight)
		{
			SearchHighlighter.SetSearchQuery(control, Filter.Text);
		}
	}

	/// <summary>Replaces the rows by the given ones, keeping the rows whose key is still there.</summary>
	public void SetSource(IEnumerable<T> rows)
	{
		// Existing rows take the new values in place, so their selection and index entries stay.
		DataGridHelper.SyncCollection(items, rows, key, false);
	}

	private void ShowPage(int wanted) => Apply(wanted);

	private void Apply(int wanted)
	{
		DeviceDiscovery.SearchQuery query = DeviceDiscovery.SearchQuery.Parse(Filter.Text);
		List<T> found = new();
		foreach (T item in items)
		{
			// Terms are built the first time a row is seen, keyed by reference.
			if (!index.TryGetValue(item, out DeviceDiscovery.SearchTerms indexed))
			{
				indexed = DeviceDiscovery.SearchTerms.Build(terms(item));
				index[item] = indexed;
			}
			if (query.MatchesTerms(indexed))
			{
				found.Add(item);
			}
		}
		// Rows that left the collection drop their index entry.
		if (index.Count > items.Count)
		{
			// Every present row is indexed by now, so a larger index means entries for removed
			// rows remain.
			HashSet<T> present = new(items, ReferenceEqualityComparer.Instance);
			foreach (T gone in index.Keys.Where(row => !present.Contains(row)).ToArray())
			{
				index.Remove(gone);
			}
		}
		matching = found;
		// Pages round up, with at least one; e.g. 450 matches give 3 pages, and page 2 shows
		// "401–450 / 450".
		int pages = paged ? Math.Max(1, (found.Count + PageSize - 1) / PageSize) : 1;
		page = Math.Clamp(wanted, 0, pages - 1);
		shown = new HashSet<T>(paged ? found.Skip(page * PageSize).Take(PageSize) : found);
		previous.IsEnabled = page > 0;
		next.IsEnabled = page < pages - 1;
		pageText.Text = found.Count == 0 ? "0" : $"{page * PageSize + 1}\u2013{page * PageSize + shown.Count} / {found.Count}";
		// Each control is refreshed so its filter runs again against the new page, and the
		// highlight follows the query.
		foreach (ItemsControl control in controls)
		{
			control.Items.Refresh();
			if (highlight)
			{
				SearchHighlighter.SetSearchQuery(control, Filter.Text);
			}
		}
		Changed?.Invoke();
	}
}
