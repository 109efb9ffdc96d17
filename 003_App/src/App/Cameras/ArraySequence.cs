using System.Collections.ObjectModel;

namespace App.Cameras;

/// <summary>A read-only list over the array it is given (the form collection expressions take).</summary>
internal sealed class ArraySequence<T>(T[] items) : ReadOnlyCollection<T>(items);
