/*
 * Four async operations that each load current device state through helper calls, build an XML
 * request by copying and editing elements, and send it with SendRequestAsync. UpdateEntryAsync
 * edits a copy of a fetched configuration. SaveItemAsync builds a settings fragment for the
 * Imaging endpoint in one of three modes. ApplyChangeAsync checks a requested name against a
 * fetched list before sending it and recording it in nameCache. CommitChangeAsync pairs device
 * items with regions parsed from the request by index, then updates, creates or removes items to
 * match.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Devices;
using CamDiscovery;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient
{
    public async Task UpdateEntryAsync(int index, XElement request, CancellationToken cancellationToken = default(CancellationToken))
    {
        var document = await FetchItemAsync(index, cancellationToken);
        // Copying through the XElement constructor leaves document.Configuration untouched; the
        // copy is renamed into document.Ns so it fits the request body built below.
        var configuration = new XElement(document.Configuration) { Name = document.Ns + Messages.aXG() };
        var mode = FindChild(request, Messages.Ts())?.Value.Trim() ?? Messages.tH();
        var secret = FindChild(request, Messages.tg())?.Value.Trim() ?? Messages.aW();
        // A missing mode falls back to Messages.tH() and a missing secret to Messages.aW().
        var target = configuration.Descendants().FirstOrDefault(Predicates.Instance.IsCreatedElement);
        if (target == null)
        {
            var options = document.Options;
            // A new target is created only if the mode differs from the default or the options
            // hold an element matching IsUpdatedElement; otherwise target stays null and the
            // configuration is sent without it.
            if (mode != Messages.tH() || (options != null && options.Descendants().Any(Predicates.Instance.IsUpdatedElement)))
            {
                var parent = FindChild(configuration, Messages.azo());
                if (parent == null)
                {
                    parent = new XElement(ItemNamespace + Messages.azo());
                    // A newly made parent goes directly after the anchor element if there is one,
                    // and is appended at the end otherwise.
                    var anchor = FindChild(configuration, Messages.azP());
                    if (anchor != null)
                        anchor.AddAfterSelf(parent);
                    else
                        configuration.Add(parent);
                }

                target = new XElement(ItemNamespace + Messages.aXI());
                parent.AddFirst(target);
            }
        }

        if (target != null)
        {
            // Old children are cleared so the target holds only the mode and, at most, one secret.
            target.RemoveNodes();
            target.Add(new XElement(ItemNamespace + Messages.Ts(), mode));
            // The secret is written only for the Messages.th() mode, and only if it is non-empty
            // after trimming.
            if (mode == Messages.th() && secret.Length > 0)
                target.Add(new XElement(ItemNamespace + Messages.tg(), secret));
        }

        var flag = FindChild(request, Messages.ph());
        // The checked state changes only when the request carries the flag and the configuration
        // has an element matching IsCountElement; it is set true when the trimmed flag equals
        // Messages.ck().
        if (flag != null)
        {
            var field = configuration.Descendants().FirstOrDefault(Predicates.Instance.IsCountElement);
            if (field != null)
                SetCheckedState(field, flag.Value.Trim() == Messages.ck());
        }

        var body = new XElement(document.Ns + Messages.azp(), configuration);
        // This extra child is added only for MetaNamespace documents.
        if (document.Ns == MetaNamespace)
            body.Add(new XElement(MetaNamespace + Messages.azn(), Messages.ck()));
        await SendRequestAsync(document.Service, body, cancellationToken, null, null);
    }

    public async Task SaveItemAsync(string mode, int index, XElement request, CancellationToken cancellationToken = default(CancellationToken))
    {
        // GetTrimmedText reads request fields through this holder, which is passed by ref.
        var holder = new RegionHolder { Element4 = request };
        var (sourceToken, settings, _) = await LoadPairAsync(index, cancellationToken);
        var result = new XElement(SchemaNamespace + Messages.aXq());
        if (mode == Messages.Rk())
        {
            // Each pair gives a settings element name and a request key; an element is copied only
            // if the settings hold it and the request has that key. Its second value comes from
            // the key plus the Messages.SD() suffix.
            foreach (var (settingName, requestKey) in new[] { (Messages.aYy(), Messages.Rl()), (Messages.apd(), Messages.RN()) })
            {
                var existing = FindChild(settings, settingName);
                if (existing != null && FindChild(request, requestKey) != null)
                {
                    var copy = new XElement(existing);
                    SetOptionalValue(copy, Messages.Ts(), GetTrimmedText(requestKey, ref holder));
                    SetOptionalValue(copy, Messages.SD(), GetTrimmedText(requestKey + Messages.SD(), ref holder));
                    result.Add(copy);
                }
            }
        }
        else if (mode == Messages.Rq())
        {
            // This mode throws InvalidOperationException with DefaultValue when the settings lack
            // the element.
            var copy = new XElement(FindChild(settings, Messages.aDY()) ?? throw new InvalidOperationException(DefaultValue));
            SetOptionalValue(copy, Messages.Ts(), GetTrimmedText(Messages.Ts(), ref holder));
            SetOptionalValue(copy, Messages.ud(), GetTrimmedText(Messages.ud(), ref holder));
            SetOptionalValue(copy, Messages.ue(), GetTrimmedText(Messages.ue(), ref holder));
            result.Add(copy);
        }
        else
        {
            var node = settings.Descendants().FirstOrDefault(Predicates.Instance.IsCategoryNode);
            if (node == null)
                throw new InvalidOperationException(DefaultValue);
            // The request value is treated as a percentage and clamped: "75" gives 0.75, "150"
            // gives 1, "-5" gives 0.
            var level = Math.Clamp(ParseDouble(GetTrimmedText(Messages.SD(), ref holder)) / 100d, 0d, 1d);
            var wrapped = new XElement(node.Name, new XElement(ItemNamespace + Messages.SD(), FormatDecimal(level)));
            // Each ancestor up to, but not including, settings is rebuilt around the new value, so
            // it keeps its original path while the node's other siblings are left out.
            for (var parent = node.Parent; parent != null && parent != settings; parent = parent.Parent)
                wrapped = new XElement(parent.Name, wrapped);
            result.Add(wrapped);
        }

        await SendRequestAsync(Imaging, new XElement(SchemaNamespace + Messages.azO(),
            new XElement(SchemaNamespace + Messages.axY(), sourceToken),
            result,
            new XElement(SchemaNamespace + Messages.azn(), Messages.ck())), cancellationToken, null, null);
    }

    public async Task ApplyChangeAsync(int index, XElement request, CancellationToken cancellationToken = default(CancellationToken))
    {
        var name = FindChild(request, Messages.Ts())?.Value.Trim();
        if (name == null)
            name = Messages.aW();
        var names = await ListNamesAsync(cancellationToken);
        // An unknown name throws before anything is sent. nameCache changes only after the send
        // finishes without an exception.
        if (!names.Contains(name))
            throw new ArgumentException(Messages.azQ());
        await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.azq(), new XElement(ListNamespace + Messages.azR(), Messages.aXm() + name)), cancellationToken, null, null);
        nameCache[index] = name;
    }

    /// <summary>
    /// Items and parsed regions are paired by position. With 2 items and 3 regions, indices 0 and 1
    /// are compared or updated and index 2 is created. With 3 items and 1 region, index 0 is
    /// compared and indices 1 and 2 are removed.
    /// </summary>
    public async Task CommitChangeAsync(int index, XElement request, CancellationToken cancellationToken = default(CancellationToken))
    {
        var (endpoint, serviceName, container, items) = await LoadContextAsync(index, cancellationToken);
        var source = FindChild(request, Messages.PY())?.Value;
        if (source == null)
            source = Messages.aW();
        var values = RegionCodec.ParseRegions(source);
        var names = container.Elements().Where(Predicates.Instance.IsGeometryElement).SelectMany(Predicates.Instance.SplitWords).ToArray();
        for (var itemIndex = 0; itemIndex < Math.Max(items.Length, values.Count); itemIndex++)
        {
            if (itemIndex < values.Count && itemIndex < items.Length)
            {
                // An item is left alone if it is not disabled, has at least three coordinates, and
                // its formatted bounding box is similar to the requested region.
                if (IsNotDisabled(items[itemIndex]) && ParseCoordinates(items[itemIndex]).Length >= 3 &&
                    RegionCodec.AreSimilar(
                        RegionCodec.FormatRegions([RegionCodec.GetBounds(ParseCoordinates(items[itemIndex]))]),
                        RegionCodec.FormatRegions([values[itemIndex]])))
                    continue;

                // The copy gets the new points, but only if it already has the points child; it is
                // then marked enabled with Messages.ck().
                var updated = new XElement(items[itemIndex]) { Name = DataNamespace + Messages.aoP() };
                FindChild(updated, Messages.aup())?.ReplaceWith(BuildPointsElement(values[itemIndex]));
                var enabled = FindChild(updated, Messages.aPe());
                if (enabled != null)
                    enabled.Value = Messages.ck();
                else
                    updated.Add(new XElement(ItemNamespace + Messages.aPe(), Messages.ck()));
                await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.azr(), updated), cancellationToken, null, null);
            }
            else if (itemIndex < values.Count)
            {
                var first = items.FirstOrDefault();
                string type;
                // When there is no existing item, Messages.azS() is used if it appears in names.
                // Otherwise the first name is used, and Messages.azS() again if names is empty.
                if (first == null)
                {
                    if (!names.Contains(Messages.azS()))
                        type = names.FirstOrDefault() ?? Messages.azS();
                    else
                        type = Messages.azS();
                }
                else
                    type = FindDescendantValue(first, Messages.Xe());

                var created = new XElement(DataNamespace + Messages.aoP(),
                    new XAttribute(Messages.aUm(), Messages.aW()),
                    new XElement(ItemNamespace + Messages.aXY(), serviceName),
                    BuildPointsElement(values[itemIndex]),
                    new XElement(ItemNamespace + Messages.Xe(), type));
                // A new item copies the first existing item's Messages.azS() child, if it has one.
                if (first != null)
                {
                    var extra = FindChild(first, Messages.azS());
                    if (extra != null)
                        created.Add(new XElement(extra));
                }

                created.Add(new XElement(ItemNamespace + Messages.aPe(), Messages.ck()));
                await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.azs(), created), cancellationToken, null, null);
            }
            else
            {
                var token = items[itemIndex].Attribute(Messages.aUm())?.Value ?? Messages.aW();
                var disable = false;
                // The item is deleted first. Only an InvalidOperationException that is not an
                // authorisation refusal, for an item that is not disabled, falls back to disabling
                // it; any other failure propagates.
                try
                {
                    await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.azT(), new XElement(DataNamespace + Messages.aUf(), token)), cancellationToken, null, null);
                }
                catch (InvalidOperationException ex) when (!AuthRefusalGuard.IsAuthRefusal(ex) && IsNotDisabled(items[itemIndex]))
                {
                    disable = true;
                }

                if (!disable)
                    continue;

                // The fallback sends the item again with its enabled child set to Messages.cJ(),
                // adding that child if it is missing.
                var disabled = new XElement(items[itemIndex]) { Name = DataNamespace + Messages.aoP() };
                var enabled = FindChild(disabled, Messages.aPe());
                if (enabled != null)
                    enabled.Value = Messages.cJ();
                else
                    disabled.Add(new XElement(ItemNamespace + Messages.aPe(), Messages.cJ()));
                await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.azr(), disabled), cancellationToken, null, null);
            }
        }
    }
}
