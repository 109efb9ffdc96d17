using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>The shared instance whose methods the session's LINQ queries use as selectors and filters.</summary>
    private sealed partial class DelegateCache
    {
        internal static readonly DelegateCache Instance = new();
    }
}
