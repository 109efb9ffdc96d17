/*
 * Tracks busy scopes for each button. Each Begin call returns a disposable that raises counters,
 * can force the button disabled while it remembers the earlier enabled state, and starts spinning
 * the template's "BusyRing". Only the last scope to end restores the enabled state and stops the
 * ring. Initialize hooks every Button click to remember the last button clicked and to show its
 * ring briefly.
 */
using System.Windows;
using System.Windows.Media.Animation;
using AButtonBase = System.Windows.Controls.Primitives.ButtonBase;

namespace CaltaRio.App;

public static class ButtonActivity
{
  /// <summary>
  /// ShowRing sets this on and off, so templates can react to it.
  /// </summary>
  public static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached(
      "IsBusy",
      typeof(bool),
      typeof(ButtonActivity),
      new PropertyMetadata(false));

  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.Button, BusyState>
      States = new();

  /// <summary>
  /// The reference is weak so that remembering a button does not keep it alive.
  /// </summary>
  static WeakReference<System.Windows.Controls.Button>? _last;
  static bool _initialized;

  public static bool GetIsBusy(DependencyObject value) => (bool)value.GetValue(IsBusyProperty);
  public static void SetIsBusy(DependencyObject value, bool busy) => value.SetValue(IsBusyProperty, busy);

  static void ShowRing(System.Windows.Controls.Button button, bool busy)
  {
    SetIsBusy(button, busy);

    var state = States.GetOrCreateValue(button);
    // With no template or no element named BusyRing, only IsBusy changes. The ring also needs a
    // RotateTransform as its RenderTransform for the animation path to resolve.
    if (button.Template?.FindName("BusyRing", button) is not FrameworkElement ring)
      return;

    if (!busy)
    {
      state.RingStoryboard?.Remove(ring);
      state.RingStoryboard = null;
      return;
    }
    // Overlapping Begin calls land here and keep the one storyboard already running.
    if (state.RingStoryboard is not null)
      return;

    var animation = new DoubleAnimation
    {
      From = 0,
      To = 360,
      Duration = new Duration(global::App.Cameras.UserSettings.RingTurn),
      RepeatBehavior = RepeatBehavior.Forever
    };
    Storyboard.SetTargetProperty(animation, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
    var storyboard = new Storyboard { Children = { animation } };
    Timeline.SetDesiredFrameRate(storyboard, global::App.Cameras.UserSettings.RingFrameRate);
    // The storyboard is started as controllable so that Remove can stop it later.
    storyboard.Begin(ring, true);
    state.RingStoryboard = storyboard;
  }

  internal static void Initialize()
  {
    if (_initialized)
      return;

    _initialized = true;
    // Passing true for handledEventsToo runs the handler even when a click was already marked
    // handled.
    EventManager.RegisterClassHandler(
        typeof(System.Windows.Controls.Button),
        AButtonBase.ClickEvent,
        new RoutedEventHandler(static async (sender, _) =>
        {
          var button = (System.Windows.Controls.Button)sender;

          _last = new WeakReference<System.Windows.Controls.Button>(button);
          // The scope is disposed after the delay, so each click shows the ring for at least 240
          // ms without disabling the button.
          using var activity = Begin(button, false);
          await Task.Delay(240);
        }),
        true);
  }

  internal static IDisposable BeginLast() =>
      Begin(_last?.TryGetTarget(out var button) == true ? button : null);

  internal static IDisposable Begin(System.Windows.Controls.Button? button, bool disable = true)
  {
    if (button is null)
      return new EndScope(static () => { });

    var state = States.GetOrCreateValue(button);
    state.ActiveCount++;
    // Only the first disabling scope records WasEnabled and hooks the handler, and nested ones
    // only count. For example, two disabling calls move DisableCount from 0 to 1 (recorded) and
    // then from 1 to 2 (skipped).
    if (disable && state.DisableCount++ == 0)
    {
      state.WasEnabled = button.IsEnabled;
      // If something re-enables the button mid-scope, the handler notes that it should end enabled
      // and switches it off again.
      state.EnabledChangedHandler = (_, e) =>
      {
        if (state.IsUpdatingEnabled || e.NewValue is not true)
          return;

        state.WasEnabled = true;
        state.IsUpdatingEnabled = true;
        button.SetCurrentValue(UIElement.IsEnabledProperty, false);
        state.IsUpdatingEnabled = false;
      };
      button.IsEnabledChanged += state.EnabledChangedHandler;
      state.IsUpdatingEnabled = true;
      // SetCurrentValue leaves any binding or local value in place instead of replacing it.
      button.SetCurrentValue(UIElement.IsEnabledProperty, false);
      state.IsUpdatingEnabled = false;
    }
    ShowRing(button, true);
    return new EndScope(() =>
    {
      if (disable && --state.DisableCount == 0)
      {
        if (state.EnabledChangedHandler is { } handler)
        {
          button.IsEnabledChanged -= handler;
          state.EnabledChangedHandler = null;
        }
        state.IsUpdatingEnabled = true;
        button.SetCurrentValue(UIElement.IsEnabledProperty, state.WasEnabled);
        state.IsUpdatingEnabled = false;
      }
      // A RunAsync scope and a click scope can overlap (ActiveCount 2), and the ring stops only
      // when both have ended.
      if (--state.ActiveCount == 0)
        ShowRing(button, false);
    });
  }

  private sealed class EndScope : IDisposable
  {
    private Action? _end;
    public EndScope(Action end) => _end = end;
    /// <summary>
    /// Exchange clears the action, so a second Dispose does nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
  }

  private sealed class BusyState
  {
    public int ActiveCount;
    public int DisableCount;
    public bool WasEnabled;
    public bool IsUpdatingEnabled;
    public DependencyPropertyChangedEventHandler? EnabledChangedHandler;
    public Storyboard? RingStoryboard;
  }
}
