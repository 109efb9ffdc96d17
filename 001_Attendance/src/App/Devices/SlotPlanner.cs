/*
 * Plans slot transitions from a running key-to-value map towards a desired slot set, and
 * separately builds one camera endpoint from a draft channel. PlanSlotMoves validates the map,
 * then emits changed entries whose key is outside the desired set, then changed entries whose key
 * is inside it, then desired slots no running value reaches.
 */
using CaltaRio.Core;
using Devices;

namespace App.Devices;

public static class SlotPlanner
{
    public static IReadOnlyList<SlotTransition> PlanSlotMoves(
        IReadOnlySet<RecorderSlot> desired,
        IReadOnlyDictionary<RecorderSlot, RecorderSlot> running)
    {
        // Two keys sharing one value, or any value outside the desired set, is rejected before
        // planning.
        if (running.Values.Distinct().Count() != running.Count)
            throw new ArgumentException(Resources.Messages.YM());
        if (running.Values.Any(target => !desired.Contains(target)))
            throw new ArgumentException(Resources.Messages.Ym());

        // Entries mapping a slot to itself need no transition; sorting by Recorder then Slot fixes
        // output order.
        var obsolete = running
            .Where(entry => !entry.Key.Equals(entry.Value))
            .OrderBy(entry => entry.Key.Recorder)
            .ThenBy(entry => entry.Key.Slot)
            .ToList();

        var transitions = new List<SlotTransition>();
        transitions.AddRange(obsolete
            .Where(entry => !desired.Contains(entry.Key))
            .Select(entry => new SlotTransition(entry.Key, entry.Value)));
        transitions.AddRange(obsolete
            .Where(entry => desired.Contains(entry.Key))
            .Select(entry => new SlotTransition(entry.Key, entry.Value)));
        // Example: desired {A, B} and running {C→A} yields (C, A), then (B, null).
        transitions.AddRange(desired
            .Where(target => !running.Values.Contains(target))
            .OrderBy(target => target.Recorder)
            .ThenBy(target => target.Slot)
            .Select(target => new SlotTransition(target, null)));
        return transitions;
    }

    public static CameraEndpoint BuildChannelConfig(
        CameraChannel draft,
        CameraTransport recorder,
        CameraTransport provider,
        int slot,
        string password)
    {
        var protocol = TransportRouter.IsKnownProtocol(draft.Protocol) ? Resources.Messages.YN()
            : draft.Protocol == Resources.Messages.bN() || recorder != provider
                ? TransportRouter.ResolveProtocol(provider, recorder == provider ? draft.Protocol : Resources.Messages.bN())
                : draft.Protocol;
        // The draft port survives only when positive and the protocol is unchanged or both
        // protocols are known; otherwise the provider's default applies.
        var port = (protocol == draft.Protocol || (TransportRouter.IsKnownProtocol(protocol) && TransportRouter.IsKnownProtocol(draft.Protocol))) && draft.Port > 0
            ? draft.Port
            : TransportRouter.GetDefaultPort(provider, protocol);
        // A blank name is generated from the slot number, and any name is cut to 32 characters.
        var name = draft.Name.Trim().Length > 0 ? draft.Name.Trim() : Resources.Messages.Yn() + slot.ToString(Resources.Messages.pN());
        return new CameraEndpoint(
            slot,
            name.Length > 32 ? name[..32] : name,
            protocol,
            draft.Address,
            port,
            draft.User,
            password,
            draft.MainStream,
            draft.SubStream,
            0,
            Resources.Messages.aW(),
            protocol == Resources.Messages.bN() && provider == CameraTransport.DahuaSdk ? draft.RtspPort : 0,
            draft.RemoteChannel);
    }
}
