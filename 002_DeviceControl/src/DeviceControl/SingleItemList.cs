using System.Collections.ObjectModel;

namespace DeviceControl;

/// <summary>A read-only list of exactly one item (the form a one-element collection expression takes).</summary>
public sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>(new[] { item });
