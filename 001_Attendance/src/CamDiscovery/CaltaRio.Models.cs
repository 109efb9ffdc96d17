using System;
using System.Collections.Generic;
using System.Linq;

namespace CamDiscovery;

/// <summary>Reference to one stream (channel) of a camera.</summary>
public sealed record CameraStream(Guid CameraId, int Channel = 1, bool Substream = true);

/// <summary>Group of cameras with an optional grid layout.</summary>
public sealed record CameraLayout
{
    public static readonly int[] ValidLayouts = [1, 4, 9, 16, 36, 64];

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";

    public IReadOnlyList<CameraStream> Members { get; init; } = [];

    /// <summary>Number of grid cells, 0 means no layout.</summary>
    public int Layout { get; init; }

    /// <summary>Grid cell of each member, in the order of <see cref="Members"/>.</summary>
    public IReadOnlyList<int>? Places { get; init; }

    public bool IsLayout => Layout > 0 && Places != null && Places.Count == Members.Count;

    public override string ToString() => $"{Name} ({Members.Count} members)";

    public void Validate()
    {
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 80)
            throw new ArgumentException("Group: empty Id, empty/too long name");

        if (Members.Count is < 1 or > 64 || Members.Any(m => m.CameraId == Guid.Empty || m.Channel is < 1 or > 256))
            throw new ArgumentException("Group: invalid member list");

        // Record equality compares all three fields, so the same camera and channel with a
        // different Substream counts as distinct.
        if (Members.Distinct().Count() != Members.Count) throw new ArgumentException("Group: duplicate member");

        if (Layout == 0 || ValidLayouts.Contains(Layout))
        {
            var places = Places;
            // Places may be null for any valid Layout; with Layout 0 a non-null Places fails.
            if (places == null || Layout != 0 && places.Count == Members.Count && places.Distinct().Count() == places.Count && !places.Any(p => p < 0 || p >= Layout))
                return; // OK
        }

        throw new ArgumentException("Group: Layout must be 0, 1, 4, 9, 16, 36 or 64. Places must have exactly Members.Count unique indices < Layout.");
    }

    /// <summary>
    /// Carries the cell positions of this group over to the members of <paramref name="original"/>.
    /// Members without a position get the free cells in order; if there are not enough, the layout is dropped.
    /// </summary>
    public CameraLayout ResolvePlacements(CameraLayout original)
    {
        // Without a usable grid there is nothing to carry over.
        if (!IsLayout)
        {
            return original;
        }

        var slots = new int?[original.Members.Count];
        var members = Members.Select(m => (CameraStream?)m).ToList();
        for (var index = 0; index < original.Members.Count; index++)
        {
            var member = original.Members[index];
            // Matches on camera and channel only, so a member whose Substream changed keeps its
            // cell; the first match not yet taken wins.
            var sp = members.FindIndex(m2 => m2 != null && m2.CameraId == member.CameraId && m2.Channel == member.Channel);
            if (sp >= 0)
            {
                slots[index] = Places![sp];
                members[sp] = null;
            }
        }

        // Unused cells in ascending order, e.g. Layout 4 with carried cells [2, null, 0] leaves 1
        // and 3, so the new member gets 1.
        var free = new Queue<int>(Enumerable.Range(0, Layout).Where(i => !slots.Contains(i)));

        for (var i = 0; i < slots.Length; i++)
        {
            if (slots[i] == null)
            {
                // Too few free cells: keep the members but drop the grid.
                if (free.Count == 0)
                    return original with { Layout = 0, Places = null };
                slots[i] = free.Dequeue();
            }
        }

        return original with { Layout = Layout, Places = slots.Select(p => p!.Value).ToArray() };
    }
}
