using System.Collections;
using System.Collections.Generic;

namespace App.Patterns;

/// <summary>A read-only list of one item (the form a one-element collection expression takes).</summary>
public sealed class SingleItemCollection<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));

    public int Count => 1;

    public IEnumerator<T> GetEnumerator()
    {
        yield return item;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
