using System.Collections.ObjectModel;

namespace App.Patterns;

/// <summary>A read-only list of one item (the form a one-element collection expression takes).</summary>
public sealed class SingleItemCollection<T>(T item) : ReadOnlyCollection<T>(new[] { item });
