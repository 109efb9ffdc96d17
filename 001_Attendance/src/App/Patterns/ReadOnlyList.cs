using System.Collections;
using System.Collections.Generic;

namespace App.Patterns;

/// <summary>A read-only view of a list it keeps (the form a spread collection expression takes).</summary>
public sealed class ReadOnlyList<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
