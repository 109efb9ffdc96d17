/*
 * Runs an async job for a button while the button shows busy text and the activity ring, and lets
 * a later TryCancel call for that same button cancel it. Jobs are kept per button in a weak table,
 * so a button that is collected does not keep its token source alive.
 */
using System.Windows;
using System.Windows.Controls;

namespace App.Cameras;

internal static class ButtonCancel
{
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, CancellationTokenSource> _jobs = new();

  public static bool TryCancel(System.Windows.Controls.Button button)
  {
    // Returns true whenever a job is registered for the button, and a source that is already
    // disposed is tolerated.
    if (!_jobs.TryGetValue(button, out var source))
      return false;

    try { source.Cancel(); }
    catch (ObjectDisposedException) { }
    return true;
  }

  public static async Task<bool> RunAsync(System.Windows.Controls.Button button, string busyText,
      Func<CancellationToken, Task> work)
  {
    using var source = new CancellationTokenSource();
    var previous = button.Content;
    // AddOrUpdate replaces any earlier job for this button, so TryCancel reaches only the newest
    // one.
    _jobs.AddOrUpdate(button, source);
    // Passing false shows the ring without disabling the button, so the user can click it again to
    // cancel.
    using var activity = CaltaRio.App.ButtonActivity.Begin(button, false);
    try
    {
      button.Content = busyText;
      await work(source.Token);
      return true;
    }
    catch (OperationCanceledException) when (source.IsCancellationRequested)
    {
      return false;
    }
    finally
    {
      // A newer RunAsync on the same button may have replaced the entry, so this call removes only
      // its own entry.
      if (_jobs.TryGetValue(button, out var current) && ReferenceEquals(current, source))
        _jobs.Remove(button);
      button.Content = previous;
    }
  }
}
