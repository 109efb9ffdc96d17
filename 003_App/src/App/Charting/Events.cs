using System;
using System.Collections.Generic;

namespace App.Charting;

/// <summary>Tells listeners which recording files were moved (old path to new path).</summary>
internal static class Events
{
    public static event Action<IReadOnlyDictionary<string, string>>? Moved;

    /// <summary>Raises <see cref="Moved"/> with one batch of moves.</summary>
    public static void RaiseMoved(IReadOnlyDictionary<string, string> moved) => Moved?.Invoke(moved);
}
