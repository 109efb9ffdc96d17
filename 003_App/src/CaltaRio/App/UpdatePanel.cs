using System;

namespace CaltaRio.App;

/// <summary>Where a newer program version, once found, is announced (the version text).</summary>
internal static class UpdatePanel
{
    public static event Action<string>? Found;
}
