using System.Collections.ObjectModel;

namespace App.Patterns;

/// <summary>A read-only view of a list it keeps (the form a spread collection expression takes).</summary>
public sealed class ReadOnlyList<T>(List<T> items) : ReadOnlyCollection<T>(items);
