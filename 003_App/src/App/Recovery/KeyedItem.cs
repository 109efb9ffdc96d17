using System.Collections.Generic;

namespace App.Recovery;

/// <summary>A device's capabilities as the worker read them (IPlaybackSource.GetCapabilities): the items and the key text that came with them.</summary>
internal sealed record KeyedItem(IReadOnlyList<global::Devices.ItemDescriptor> Items, string? Key);
