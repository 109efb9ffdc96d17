using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using Playback;
using Support;

namespace App.Charting;

/// <summary>
/// Read-only player for an archived clip: one camera stream between two times and a
/// position slider with click-to-seek. Derived windows hook in through the virtual
/// notification methods.
/// </summary>
internal class PlaybackWindow : Window
{
	protected readonly CameraTile Player;
	protected readonly TextBlock NoteText;
	readonly Slider slider;
	readonly Button playButton;
	readonly TextBlock positionText;
	readonly DispatcherTimer clockTimer;
	readonly DateTimeOffset startTime, endTime;
	bool dragging; // the user is dragging the slider; don't fight it

	protected bool Started { get; private set; }

	public PlaybackWindow(
		CameraConfig camera,
		int channel,
		DateTimeOffset from,
		DateTimeOffset to,
		string title,
		string note,
		string displayName,
		DateTimeOffset? mark = null)
	{
		Player = new CameraTile(-1);
		NoteText = new TextBlock { Margin = new(0,0,0,8), TextWrapping = TextWrapping.Wrap
		};
		slider = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center };
		playButton = new Button { Content = StringTable.Qe(), MinWidth = 40, ToolTip = StringTable.QF() };
		positionText = new TextBlock { MinWidth = 70, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold
		};
		clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

		startTime = from;
		endTime = to;
		Style = (Style)FindResource(typeof(Window));
		Title = title;
		NoteText.Text = note;
		Width = 960;
		Height = 660;
		MinWidth = 480;
		MinHeight = 360;
		ResizeMode = ResizeMode.CanResize;
		slider.SetResourceReference(StyleProperty, StringTable.Qf());
		var track = new Grid { Margin = new(10, 0, 10, 0) };

		// Paint the rail behind the slider explicitly, using theme resources.
		var rail = CornerRadiusThemes.SetCornerResource(new Border { Height = 22, BorderThickness = new(1), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false }, StringTable.kV());
		rail.SetResourceReference(Border.BackgroundProperty, StringTable.fH());
		rail.SetResourceReference(Border.BorderBrushProperty, StringTable.StringAt330());
		track.Children.Add(rail);
		track.Children.Add(slider);

		if (mark.HasValue)
		{
			var markTime = mark.GetValueOrDefault();
			// Only strictly inside the clip; a mark at or outside either end gets no marker, and a
			// mark with no clip span is never placed.
			if (markTime > from && markTime < to)
			{
				var markRect = new Rectangle { Width = 3, Height = 18, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, ToolTip = StringTable.QG() };
				markRect.SetResourceReference(Shape.FillProperty, StringTable.oc());
				track.Children.Add(markRect);
				// The marker's left margin is its fraction of the clip times the track width, less
				// half its 3px width so it centres on the point; e.g. a mark 30s into a 120s clip
				// on a 400px track sits at 400*0.25-1.5 = 98.5. Recomputed on every resize,
				// clamped so it never goes negative.
				track.SizeChanged += (sender, e) => markRect.Margin = new(Math.Max(0, track.ActualWidth * (markTime - from).TotalSeconds / (to - from).TotalSeconds - 1.5), 0, 0, 0);
			}
		}
		var bar = new DockPanel { Margin = new(0, 8, 0, 0) };
		DockPanel.SetDock(playButton, Dock.Left);
		bar.Children.Add(playButton);

		// The absolute start/end labels sit at the slider's own ends, so they read as
		// the slider's bounds.
		var startLabel = CreateLabel(from.ToLocalTime().ToString(StringTable.Nx()));
		startLabel.Margin = new(8, 0, 0, 0);
		DockPanel.SetDock(startLabel, Dock.Left);
		bar.Children.Add(startLabel);
		DockPanel.SetDock(positionText, Dock.Right);
		positionText.Margin = new(12, 0, 0, 0);
		bar.Children.Add(positionText);
		var endLabel = CreateLabel(to.ToLocalTime().ToString(StringTable.Nx()));
		DockPanel.SetDock(endLabel, Dock.Right);
		bar.Children.Add(endLabel);
		bar.Children.Add(track);
		var root = new DockPanel { Margin = new(14, 14, 14, 14) };
		DockPanel.SetDock(NoteText, Dock.Top);
		DockPanel.SetDock(bar, Dock.Bottom);
		root.Children.Add(NoteText);
		root.Children.Add(bar);
		root.Children.Add(Player);
		Content = root;

		// ---- Data --------------------------------------------------
		Player.Failure += message => NoteText.Text = StringTable.StringAt285() + message;
		clockTimer.Tick += (sender, e) =>
		{
			// Ticks before the player has started would read a clock that has no clip behind it
			// yet.
			if (!Started)
			{
				return;
			}

			var clock = Player.PlaybackClock;
			positionText.Text = clock.ToLocalTime().ToString(StringTable.Nx());
			OnPositionChanged(clock);
			// While dragging, the tick still updates the readout but leaves the thumb alone so it
			// does not jump back under the pointer.
			if (!dragging)
			{
				// Slider value is the clock's fraction of the clip, clamped to 0..1 so a clock
				// slightly past either end pins the thumb rather than overshooting; e.g. 90s into
				// a 120s clip gives 0.75.
				slider.Value = Math.Clamp((clock - from).TotalSeconds / (to - from).TotalSeconds, 0, 1);
			}
		};
		slider.PreviewMouseLeftButtonDown += (sender, e) => dragging = true;
		slider.PreviewMouseLeftButtonUp += async (sender, e) =>
		{
			await SeekAsync(slider.Value);
			// Cleared only after the seek completes, so ticks arriving mid-seek do not snap the
			// thumb back to the old position.
			dragging = false;
		};
		slider.ValueChanged += (sender, e) =>
		{
			if (dragging)
			{
				// During a drag the readout shows the time under the thumb instead of the player
				// clock; e.g. 0.5 of a 10:00-10:02 clip reads 10:01.
				positionText.Text = (from + (to - from) * slider.Value).ToLocalTime().ToString(StringTable.Nx());
			}
		};
		slider.PreviewKeyUp += async (sender, e) =>
		{
			// Keyboard moves only seek on key release, so holding an arrow key sends one seek
			// rather than one per step.
			if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
			{
				await SeekAsync(slider.Value);
			}
		};
		playButton.Click += async (sender, e) => await TogglePauseAsync();
		PreviewKeyDown += async (sender, e) =>
		{
			// Space is consumed before the focused control sees it, so it never also clicks a
			// focused button; text boxes still receive it as a typed character.
			if (e.Key == Key.Space && !(e.OriginalSource is TextBox))
			{
				e.Handled = true;
				await TogglePauseAsync();
			}
		};

		// ---- Start -------------------------------------------------
		Loaded += async (sender, e) =>
		{
			try
			{
				await Player.StartPlaybackAsync(camera, channel, from, to, null, displayName);
				// Set only after the player has started, so seeks and pause toggles before then,
				// or after a failed start, are ignored.
				Started = true;
				clockTimer.Start();
				OnStarted();
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				NoteText.Text = StringTable.StringAt285() + MainWindow.DescribeException(ex);
			}
		};
		Closed += async (sender, e) =>
		{
			clockTimer.Stop();
			// Called after the clock stops, so derived windows see no further position ticks.
			KeyNudgeStateMachine();
			try
			{
				// Errors here are swallowed since the window is already gone and has nowhere to
				// show them.
				await Player.DisconnectAsync();
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
			}
		};
		WindowRegistry.Register(this, () => false, null);
	}

	/// <summary>Fires on every clock tick once playback has started, with the current
	/// playback position. Invoked from the timer tick, so keep it cheap.</summary>
	protected virtual void OnPositionChanged(DateTimeOffset position)
	{ }

	/// <summary>Fires once playback has started.</summary>
	protected virtual void OnStarted()
	{
	}

	/// <summary>Fires right before a slider seek is sent to the player.</summary>
	protected virtual void OnSeekBegin()
	{
	}

	/// <summary>Fires when the window closes, after the clock has stopped.</summary>
	protected virtual void KeyNudgeStateMachine()
	{
	}

	/// <summary>The pause toggle (button or Space). The button label only changes after
	/// the player has completed the transition.</summary>
	async Task TogglePauseAsync()
	{
		if (!Started)
		{
			return;
		}

		try
		{
			// The new state is computed from the player, not the button, so the label follows the
			// player even after a failed toggle.
			var yes = !Player.IsPlaybackPaused;
			await Player.SetPausedAsync(yes);
			// Set only after the await succeeds; on failure the label keeps its previous state.
			playButton.Content = yes ? StringTable.Lr() : StringTable.Qe();
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			NoteText.Text = StringTable.StringAt285() + MainWindow.DescribeException(ex);
		}
	}

	/// <summary>
	/// Moves the player to the slider position (0..1 of the clip). Errors are shown in
	/// the note text rather than thrown.</summary>
	async Task SeekAsync(double position)
	{
		if (!Started)
		{
			return;
		}

		// Runs even if the seek then fails.
		OnSeekBegin();
		try
		{
			await Player.SeekRelativeAsync(position);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			NoteText.Text = StringTable.StringAt285() + MainWindow.DescribeException(ex);
		}
	}

	internal static TextBlock CreateLabel(string text)
	{
		var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
		label.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
		return label;
	}
}
