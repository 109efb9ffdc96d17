using System.Collections.ObjectModel;

namespace App.Patterns;

/// <summary>A read-only list over an array it keeps (the form collection expressions take).</summary>
public sealed class ReadOnlyArray<T>(T[] items) : ReadOnlyCollection<T>(items);
