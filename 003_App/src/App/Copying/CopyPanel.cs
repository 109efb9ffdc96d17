/*
 * Lays out two settings panels, a main and a sub panel, side by side as framed columns of one WPF
 * grid, with a shared label column on the left, and offers a single action that copies between
 * them. The constructor gives each panel its own revert, reload and apply buttons and a busy
 * indicator, hosts the panel in a hidden grid and registers itself as the panel's Host. When a
 * panel's scan completes, its field rows are stored and the whole grid is rebuilt: the panel's own
 * controls are moved out of their current parents into fresh cells. When a scan starts, only that
 * panel's indicator and buttons are refreshed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using Localization;
using Support;

namespace App.Copying;

/// <summary>
/// Implements the scan callbacks so the panels can report scan starts and results back to this
/// grid.
/// </summary>
internal sealed class CopyPanel : Grid, IScanResultSink
{
	public CopyPanel(
		SettingsPanel main,
		SettingsPanel sub )
	{
		this.mainPanel = main;
		this.subPanel = sub;
		this.HorizontalAlignment = HorizontalAlignment.Left;
		this.Margin = new Thickness( 0, 0, 0, 14 );
		this.copyButton.Click += this.OnCopyClick;
		foreach ( SettingsPanel panel in new[] { main, sub } )
		{
			var revertButton = new Button {
				Content = StringTable.GL(),
				Margin = new Thickness( 8, 0, 0, 0 ),
				Visibility = Visibility.Collapsed };
			var reloadButton = new Button {
				Content = StringTable.Gl(),
				Margin = new Thickness( 8, 0, 0, 0 ) };
			var applyButton = new Button {
				Content = StringTable.StringAt328(),
				Style = (Style)Application.Current.FindResource( StringTable.et() ),
				IsEnabled = false,
				MinWidth = 96,
				Margin = new Thickness( 8, 0, 0, 0 ) };
			// Revert is hidden until the panel has unsaved changes, and clicking it refreshes the
			// panel's content.
			revertButton.Click += ( _, _ ) => panel.RefreshContent();
			reloadButton.Click += async ( _, _ ) => {
				// The activity scope wraps the whole awaited reload and is disposed once the
				// reload finishes, even if it throws.
				using ( CaltaRio.App.ButtonActivity.Begin( reloadButton, true ) )
				{
					await panel.ReloadAsync();
				}
			};
			applyButton.Click += async ( _, _ ) => await panel.ValidateAsync();
			this.buttonsByPanel[ panel ] = (revertButton, reloadButton, applyButton);
			this.busyIndicators[ panel ] = new();
			// The panels live in the collapsed panelHost, so they are never shown directly; their
			// controls are reparented into this grid by RebuildLayout.
			this.panelHost.Children.Add( panel );
			panel.Host = this;
			// A panel that already has rows is seeded here so the first layout shows them without
			// waiting for a scan.
			if ( panel.Rows.Count > 0 )
				this.rowsByPanel[ panel ] = panel.Rows;
		}
		this.RebuildLayout();
	}

	private readonly System.Collections.Generic.Dictionary<
		SettingsPanel,
		System.Collections.Generic.IReadOnlyList<
			SettingsPanel.FieldRow>> rowsByPanel = new();
	private readonly Button copyButton = new() {
		Content = StringTable.qd(),
		HorizontalAlignment = HorizontalAlignment.Right,
		Margin = new Thickness( 0, 8, 0, 0 ),
		Visibility = Visibility.Collapsed };
	private readonly System.Collections.Generic.Dictionary<
		SettingsPanel,
		(
		Button,
		Button,
		Button )> buttonsByPanel = new();
	private readonly System.Collections.Generic.Dictionary<
		SettingsPanel,
		BusyIndicator> busyIndicators = new();
	private readonly SettingsPanel mainPanel;
	private readonly SettingsPanel subPanel;
	/// <summary>
	/// Kept out of the child-clearing in RebuildLayout, so the hosted panels keep their parent
	/// across rebuilds.
	/// </summary>
	private readonly Grid panelHost = new() {
		Visibility = Visibility.Collapsed };

	/// <summary>
	/// The setter does not refresh the copy button; the button only picks up the handler the next
	/// time CanCopy is assigned.
	/// </summary>
	public Action<System.Collections.Generic.IReadOnlyList<
		SettingsPanel>>? Copy
	{
		get;
		set;
	}

	public bool CanCopy
	{
		get => this.canCopy;
		set
		{
			this.canCopy = value;
			// A Supported value of null counts as usable, so the button hides only when both
			// panels report false or no handler is set.
			this.copyButton.Visibility = this.Copy != null && value
				&& ( this.mainPanel.Supported != false
				|| this.subPanel.Supported != false )
				? Visibility.Visible : Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Splits the frame width that is left after the 152 label column and the 12 gap evenly between
	/// the two panel columns; a FrameWidth of 600 gives 218 each.
	/// </summary>
	private double FrameColumn
		=> ( SettingsPanel.FrameWidth - 152 - 12 ) / 2;

	private bool canCopy;

	public void OnScanCompleted(
		SettingsPanel panel,
		System.Collections.Generic.IReadOnlyList<
			SettingsPanel.FieldRow> rows )
	{
		this.rowsByPanel[ panel ] = rows;
		this.RebuildLayout();
	}

	public void OnScanStarted( SettingsPanel panel )
	{
		if ( this.busyIndicators.TryGetValue( panel, out BusyIndicator indicator ) )
			indicator.Reading = panel.Reading;
		if ( !this.buttonsByPanel.TryGetValue(
			panel,
			out (
				Button revert,
				Button reload,
				Button apply) buttons ) )
		{
			return;
		}
		// A busy panel never counts as pending, so revert stays hidden and apply stays disabled
		// while work is under way.
		bool pending = !panel.Busy && panel.Dirty;
		buttons.revert.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
		buttons.apply.IsEnabled = pending && panel.Problem == null;
		buttons.reload.Visibility = buttons.apply.Visibility = panel.Supported == false
			? Visibility.Collapsed : Visibility.Visible;
		// Reassigned to re-evaluate the copy button, because the panel's Supported value may have
		// changed.
		CanCopy = this.canCopy;
	}

	private void RebuildLayout()
	{
		foreach ( FrameworkElement child in this.Children
			.OfType<FrameworkElement>()
			.ToArray() )
		{
			this.Children.Remove( child );
			// Clearing the removed row and status grids releases the panel's controls so they can
			// be reparented below.
			if ( child is Grid grid && grid != this.panelHost )
				grid.Children.Clear();
		}
		this.ColumnDefinitions.Clear();
		this.RowDefinitions.Clear();
		this.ColumnDefinitions.Add( new() { Width = new( 152 ) } );
		this.ColumnDefinitions.Add( new() { Width = new( this.FrameColumn ) } );
		this.ColumnDefinitions.Add( new() { Width = new( 12 ) } );
		this.ColumnDefinitions.Add( new() { Width = new( this.FrameColumn ) } );
		var mainRows = this.rowsByPanel.GetValueOrDefault( this.mainPanel ) ?? Array.Empty<SettingsPanel.FieldRow>();
		var subRows = this.rowsByPanel.GetValueOrDefault( this.subPanel ) ?? Array.Empty<SettingsPanel.FieldRow>();
		// Labels are merged in order, main panel first. For main labels A, B and sub labels B, C
		// the result is A, B, C: row 0 is the header, rows 1 to 3 hold the fields, row 4 the
		// status line, row 5 the actions and row 6 the copy button.
		System.Collections.Generic.List<string> labels = mainRows
			.Select( row => row.Field.Label )
			.Concat( subRows.Select( row => row.Field.Label ) )
			.Distinct().ToList();
		this.RowDefinitions.Add( new() { Height = GridLength.Auto } );
		foreach ( string _ in labels )
			this.RowDefinitions.Add( new() { Height = GridLength.Auto } );
		this.RowDefinitions.Add( new() { Height = GridLength.Auto } );
		this.RowDefinitions.Add( new() { Height = GridLength.Auto } );
		this.RowDefinitions.Add( new() { Height = GridLength.Auto } );
		int actionRow = labels.Count + 2;
		foreach ( (SettingsPanel panel, int column) in new[] { (this.mainPanel, 1), (this.subPanel, 3) } )
		{
			var frame = CornerRadiusThemes.SetCornerResource(
				new Border { BorderThickness = new( 1 ) },
				StringTable.hp() );
			frame.SetResourceReference(
				Border.BackgroundProperty,
				StringTable.qc() );
			frame.SetResourceReference(
				Border.BorderBrushProperty,
				StringTable.qD() );
			Grid.SetColumn( frame, column );
			// The frame spans the header row down to the action row.
			Grid.SetRowSpan( frame, actionRow + 1 );
			this.Children.Add( frame );
			BusyIndicator indicator = this.busyIndicators[ panel ];
			(indicator.Parent as Panel)?.Children.Remove( indicator );
			var header = BusyIndicator.HeaderRow(
				new TextBlock {
					Text = panel.Title,
					FontSize = 17,
					FontWeight = FontWeights.SemiBold,
					Margin = new Thickness( 18, 12, 18, 8 )
				},
				indicator );
			Grid.SetColumn( header, column );
			this.Children.Add( header );
			foreach ( SettingsPanel.FieldRow row in this.rowsByPanel.GetValueOrDefault( panel )
				?? Array.Empty<SettingsPanel.FieldRow>() )
			{
				(row.Control.Parent as Panel)?.Children.Remove( row.Control );
				var rowHost = new Grid {
					Margin = new Thickness( 18, 3, 18, 3 ),
					Visibility = row.Row.Visibility,
					ToolTip = row.Field.Label
				};
				SettingsPanel.ResetFieldStyle( row.Control );
				rowHost.Children.Add( row.Control );
				panel.HookChangeEvents( rowHost );
				Grid.SetColumn( rowHost, column );
				// A row is placed by its label, so rows with equal labels in both panels line up.
				// Two rows with the same label in one panel land in the same cell.
				Grid.SetRow( rowHost, labels.IndexOf( row.Field.Label ) + 1 );
				this.Children.Add( rowHost );
			}
			(panel.StatusLine.Parent as Panel)?.Children.Remove( panel.StatusLine );
			var statusHost = new Grid {
				Margin = new Thickness( 18, 0, 18, 0 ),
				Children = { panel.StatusLine }
			};
			Grid.SetColumn( statusHost, column );
			Grid.SetRow( statusHost, labels.Count + 1 );
			this.Children.Add( statusHost );
			(Button revert, Button reload, Button apply) = this.buttonsByPanel[ panel ];
			foreach ( FrameworkElement button in new FrameworkElement[]
				{ revert, reload, apply } )
			{
				(button.Parent as Panel)?.Children.Remove( button );
			}
			var actions = new StackPanel {
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness( 18, 8, 18, 14 ),
				Children = { revert, reload, apply }
			};
			Grid.SetColumn( actions, column );
			Grid.SetRow( actions, actionRow );
			this.Children.Add( actions );
			// Syncs the freshly placed buttons with the panel's current state.
			this.OnScanStarted( panel );
		}
		// I labels adjacent their measured values
		for ( int index = 0; index < labels.Count; index++ )
		{
			var labelBlock = new TextBlock {
				Text = labels[ index ],
				TextWrapping = TextWrapping.Wrap,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness( 0, 3, 10, 3 ),
				Visibility = mainRows.Concat( subRows )
					.Where( row => row.Field.Label == labels[ index ] )
					.Any( row => row.Row.Visibility == Visibility.Visible )
					? Visibility.Visible : Visibility.Collapsed
			};
			Grid.SetRow( labelBlock, index + 1 );
			this.Children.Add( labelBlock );
		}

		// I an action below the measurement surfaces
		(this.copyButton.Parent as Panel)?.Children.Remove( this.copyButton );
		Grid.SetColumn( this.copyButton, 1 );
		Grid.SetColumnSpan( this.copyButton, 3 );
		Grid.SetRow( this.copyButton, actionRow + 1 );
		this.Children.Add( this.copyButton );
		Grid.SetRow( this.panelHost, actionRow + 1 );
		this.Children.Add( this.panelHost );
		// Applies the visibility rule to the re-added copy button.
		this.CanCopy = this.canCopy;
	}

	private void OnCopyClick(
		object? sender,
		RoutedEventArgs e )
	{
		// Always passes the main panel first and then the sub panel, whichever column the click
		// came from.
		this.Copy?.Invoke( new App.Cameras.ArraySequence<SettingsPanel>( new[] { this.mainPanel, this.subPanel } ) );
	}
}
