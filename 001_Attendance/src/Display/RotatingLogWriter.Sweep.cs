using System;

namespace Display;

// The timer's work and the end of a writer's life.
public sealed partial class RotatingLogWriter {
    /// <summary>Writes the summary of suppressed repeats once the first of them is
    /// <see cref="DefaultDelay"/> old.</summary>
    public void Sweep() {
        lock (_lock) {
            if (_pendingSummary is { } pending && _clock() - pending.First >= DefaultDelay) {
                FlushSuppressedSummary();
            }
        }
    }

    /// <summary>Stops the timer and writes any pending summary.</summary>
    public void Dispose() {
        _sweepTimer?.Dispose();
        lock (_lock) {
            FlushSuppressedSummary();
        }
    }
}
