using System.Collections.ObjectModel;

namespace App.Cameras;

/// <summary>A read-only list of exactly one item (the form a one-element collection expression takes).</summary>
internal sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>(new[] { item });
