using System.Collections.ObjectModel;

namespace DeviceControl;

/// <summary>A read-only list over the array it is given (the form collection expressions take).</summary>
public sealed class ReadOnlyArrayList<T>(T[] items) : ReadOnlyCollection<T>(items);
