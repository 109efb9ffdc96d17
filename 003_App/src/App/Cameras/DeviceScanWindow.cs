using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using Localization;
using Support;
using App.Charting;
using D;

namespace App.Cameras;

internal sealed partial class DeviceScanWindow : Window
	{
		private readonly ObservableCollection<DeviceRow> rows;
		private readonly DataGrid grid;
		private readonly TextBlock statusText;
		private readonly CheckBox tickAllBox;
		private readonly Button scanButton;
		private readonly Button applyButton;
		private readonly string ownAddress;
		private readonly string ownMask;
		private readonly string ownGateway;
		private readonly string ownAdapter;
		private readonly bool limited;
		private readonly Func<IProgress<ScanResult>, CancellationToken, Task<ScanResult>> scan;
		private readonly Func<string, string> resolve;
		private readonly Func<int, CancellationToken, Task<bool>> checkSlot;
		private IReadOnlyList<CameraDevice> knownDevices;
		private const double MinStarWidth=220d;
		private int scanGeneration;
		private double MeasureText(string text,FontWeight weight)
		{
			return new FormattedText(text,CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface(base.FontFamily,base.FontStyle,weight,base.FontStretch),base.FontSize,Brushes.Black,VisualTreeHelper.GetDpi(this).PixelsPerDip).WidthIncludingTrailingWhitespace;
		}
		private void FitWidthToColumns()
		{
			// Widening runs only once: after the first pass SizeToContent is Manual and
			// grid.MaxHeight is infinite, so later calls return at once.
			if(base.SizeToContent==System.Windows.SizeToContent.Manual&&double.IsInfinity(grid.MaxHeight))
			{
				return;
			}

			// Fixed columns count at their measured width and each star column at its 220 floor;
			// the rest adds the grid's left and right borders, 24 of slack and the window chrome
			// (window width minus content width). Two fixed columns of 100 and one star column
			// with a border of 1 give 100+100+220+2+24 plus chrome.
			double width=(from c in grid.Columns
				where !c.Width.IsStar
				select c.ActualWidth).Sum()+grid.Columns.Count((DataGridColumn c) => c.Width.IsStar)*220.0+2.0*grid.BorderThickness.Left+24.0+(base.ActualWidth-((FrameworkElement)base.Content).ActualWidth);
			// Sizing is switched to Manual before Width is set so that setting it is not
			// overridden by sizing to content.
			base.SizeToContent = System.Windows.SizeToContent.Manual;
			grid.MaxHeight = double.PositiveInfinity;
			// The window only ever grows here, up to MaxWidth, and is then pulled back inside the
			// work area.
			if(width>base.ActualWidth)
			{
				base.Width=Math.Min(base.MaxWidth,width);
				DialogHost.KeepWithinWorkArea(this);
			}
		}
		private static string NormalizeMac(string mac)
		{
			// Dashes become colons and letters lowercase, so the same address written either way
			// compares equal.
			string normalized=(mac??StringTable.StringAt2()).Trim().Replace('-',':').ToLowerInvariant();
			// Empty, all-zero and all-f addresses count as no address and come back as the
			// StringAt2 value.
			if(normalized.Length!=0&&!normalized.All((char c) => c=='0'||c==':')&&!normalized.All((char c) => c==':'||c=='f'))
			{
				return normalized;
			}

			return StringTable.StringAt2();
		}
		private static void AddTextColumn(string header,string path,DataGridLength width,[Optional, DefaultParameterValue(null)] Style style,ref GridLayout layout)
		{
			ObservableCollection<DataGridColumn> columns=layout.Grid.Columns;
			DataGridTextColumn dataGridTextColumn = new DataGridTextColumn {
				Header = header,
				Binding = new Binding(path) {
					Mode = BindingMode.OneWay
				},
				IsReadOnly = true,
				Width = width,
				ElementStyle = style
			};
			columns.Add(dataGridTextColumn);
		}
		private double HeaderWidth(string header,ref GridLayout layout)
		{
			// The width is the SemiBold header text rounded up plus 28 of padding, but never below
			// layout.MinWidth.
			return Math.Max(layout.MinWidth,Math.Ceiling(MeasureText(header,FontWeights.SemiBold))+12.0+16.0);
		}
		private void AddEditColumn(string header,string path,[Optional, DefaultParameterValue(null)] string locked,ref GridLayout layout)
		{
			// The TextBox is built through a factory because a template column needs a visual
			// tree, not a single control.
			FrameworkElementFactory dependencyObjectType;
			dependencyObjectType= new FrameworkElementFactory(typeof(TextBox));
			dependencyObjectType.SetBinding(TextBox.TextProperty,new Binding(path) {
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
			});
			dependencyObjectType.SetValue(TextBox.MaxLengthProperty,15);
			dependencyObjectType.SetValue(FrameworkElement.WidthProperty,double.NaN);
			dependencyObjectType.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Stretch);
			if(locked!=null)
			{
				// When a lock path is given, the cell's read-only state follows that row property.
				dependencyObjectType.SetBinding(TextBoxBase.IsReadOnlyProperty,new Binding(locked));
			}

			layout.Grid.Columns.Add(new DataGridTemplateColumn {
				Header = header,
				CellTemplate = new DataTemplate {
					VisualTree = dependencyObjectType
				},
				Width = HeaderWidth(header,ref layout)
			});
		}
		private void OnTickAllClick(object sender,RoutedEventArgs e)
		{
			foreach(DeviceRow row in rows)
			{
				// Each row's Ticked setter runs, so OnTicked fires once per row.
				row.Ticked=tickAllBox.IsChecked == true;
			}
		}
		private async void OnScanClick(object sender,RoutedEventArgs e)
		{
			await RunScanAsync(false);
		}
		private async void OnQueryClick(object sender,RoutedEventArgs e)
		{
			await QueryAsync();
		}
		private void OnCloseClick(object sender,RoutedEventArgs e)
		{
			Close();
		}
		private async void OnApplyClick(object sender,RoutedEventArgs e)
		{
			await QueryAsync();
		}
	}
