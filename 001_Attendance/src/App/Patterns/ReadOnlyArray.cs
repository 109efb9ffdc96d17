using System.Collections;
using System.Collections.Generic;

namespace App.Patterns;

/// <summary>A read-only list over an array it keeps (the form collection expressions take).</summary>
public sealed class ReadOnlyArray<T>(T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}
