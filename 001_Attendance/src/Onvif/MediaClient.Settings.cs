/*
 * Sends one named settings section, given as XML, to the connected device. ApplySettingsAsync
 * parses the XML once and keeps the root in an EngineHolder. Each branch reads field values from
 * that root with GetElementValue and builds a request element in the list, item, data, meta or
 * schema namespace before sending it through SendRequestAsync. Requests go to baseUri, the
 * session's Media2 address, Media1 or Imaging, and several branches instead pass the parsed root
 * to other methods of the class. A session must exist, and an unmatched operation name ends in an
 * exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Core;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>Applies one settings section, parsed from XML, to the connected device.</summary>
    public async Task ApplySettingsAsync(string settingsXml, string operationName, CancellationToken ct, int profileIndex)
    {
        // The session check comes before any parsing, so a call without a session sends nothing.
        // The Media2 branch later relies on Session.Capabilities.
        if (Session == null)
            throw new InvalidOperationException(Resources.Messages.aYg());

        // A missing root throws here. The same holder is then passed by ref to every
        // GetElementValue lookup below.
        var holder = new EngineHolder
        {
            Element7 = ParseXml(settingsXml).Root ?? throw new InvalidOperationException(Resources.Messages.azI())
        };

        // Exactly one branch runs per call, chosen by comparing operationName with resource
        // strings in this order.
        if (operationName == Resources.Messages.pT())
        {
            // A single request whose only inner value comes from one field of the parsed root.
            await SendRequestAsync(baseUri,
                new XElement(ListNamespace + Resources.Messages.azi(),
                    new XElement(ListNamespace + Resources.Messages.rs(), GetElementValue(Resources.Messages.Uf(), ref holder))),
                ct, null, null);
        }
        else if (operationName == Resources.Messages.pt())
        {
            // The second child is normalized to one of two values: anything other than the ck()
            // string, including an empty field, is sent as cJ().
            var request = new XElement(ListNamespace + Resources.Messages.azJ(),
                new XElement(ListNamespace + Resources.Messages.Uh(), GetElementValue(Resources.Messages.Uh(), ref holder)),
                new XElement(ListNamespace + Resources.Messages.UK(),
                    GetElementValue(Resources.Messages.UK(), ref holder) == Resources.Messages.ck()
                        ? Resources.Messages.ck()
                        : Resources.Messages.cJ()));
            // This optional child is added only when its field is non-empty, so an empty field
            // leaves it out of the request.
            if (GetElementValue(Resources.Messages.UJ(), ref holder).Length > 0)
            {
                request.Add(new XElement(ListNamespace + Resources.Messages.rW(),
                    new XElement(ItemNamespace + Resources.Messages.UJ(), GetElementValue(Resources.Messages.UJ(), ref holder))));
            }
            // When the mode field equals sm(), the current UTC time is attached. It is split into
            // hour, minute and second, then year, month and day.
            if (GetElementValue(Resources.Messages.Uh(), ref holder) == Resources.Messages.sm())
            {
                // Reading the clock once keeps all six parts from the same instant, so they cannot
                // straddle a second or midnight boundary.
                var now = DateTime.UtcNow;
                request.Add(new XElement(ListNamespace + Resources.Messages.axc(),
                    new XElement(ItemNamespace + Resources.Messages.XF(),
                        new XElement(ItemNamespace + Resources.Messages.aou(), now.Hour),
                        new XElement(ItemNamespace + Resources.Messages.axe(), now.Minute),
                        new XElement(ItemNamespace + Resources.Messages.axF(), now.Second)),
                    new XElement(ItemNamespace + Resources.Messages.auj(),
                        new XElement(ItemNamespace + Resources.Messages.axD(), now.Year),
                        new XElement(ItemNamespace + Resources.Messages.axd(), now.Month),
                        new XElement(ItemNamespace + Resources.Messages.axE(), now.Day))));
            }
            await SendRequestAsync(baseUri, request, ct, null, null);
        }
        else if (operationName == Resources.Messages.pX())
        {
            string server = GetElementValue(Resources.Messages.rB(), ref holder);
            bool isIpv4 = IPAddress.TryParse(server, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
            var request = new XElement(ListNamespace + Resources.Messages.azj(),
                new XElement(ListNamespace + Resources.Messages.Ul(),
                    GetElementValue(Resources.Messages.Ul(), ref holder) == Resources.Messages.ck()
                        ? Resources.Messages.ck()
                        : Resources.Messages.cJ()));
            // An empty server field sends the request with only the flag child and no address
            // element.
            if (server.Length > 0)
            {
                // Both the type child's value and the name of the address element switch on
                // isIpv4.
                request.Add(new XElement(ListNamespace + Resources.Messages.aXB(),
                    new XElement(ItemNamespace + Resources.Messages.Xe(), isIpv4 ? Resources.Messages.aXc() : Resources.Messages.Un()),
                    new XElement(ItemNamespace + (isIpv4 ? Resources.Messages.atZ() : Resources.Messages.aYJ()), server)));
            }
            await SendRequestAsync(baseUri, request, ct, null, null);
        }
        else if (operationName == Resources.Messages.py())
        {
            // Only a field equal to ck() counts as enabled; any other value is treated as
            // disabled.
            bool enabled = GetElementValue(Resources.Messages.Um(), ref holder) == Resources.Messages.ck();
            // When disabled, up to two requests go out before the main one, and each is sent only
            // if its field is non-empty.
            if (!enabled)
            {
                if (GetElementValue(Resources.Messages.Un(), ref holder).Length > 0)
                {
                    await SendRequestAsync(baseUri,
                        new XElement(ListNamespace + Resources.Messages.azK(),
                            new XElement(ListNamespace + Resources.Messages.Ul(), Resources.Messages.cJ()),
                            new XElement(ListNamespace + Resources.Messages.aXD(),
                                new XElement(ItemNamespace + Resources.Messages.Xe(), Resources.Messages.aXc()),
                                new XElement(ItemNamespace + Resources.Messages.atZ(), GetElementValue(Resources.Messages.Un(), ref holder)))),
                        ct, null, null);
                }
                if (GetElementValue(Resources.Messages.qe(), ref holder).Length > 0)
                {
                    await SendRequestAsync(baseUri,
                        new XElement(ListNamespace + Resources.Messages.azk(),
                            new XElement(ListNamespace + Resources.Messages.atZ(), GetElementValue(Resources.Messages.qe(), ref holder))),
                        ct, null, null);
                }
            }

            // The inner settings always carry aPe() set to ck(), plus the Um() flag added further
            // down.
            var settings = new XElement(ItemNamespace + Resources.Messages.aXc(),
                new XElement(ItemNamespace + Resources.Messages.aPe(), Resources.Messages.ck()));
            if (!enabled)
            {
                // The address and prefix are included only when disabled. The mask field is passed
                // through ToPrefixLength before sending.
                settings.Add(new XElement(ItemNamespace + Resources.Messages.sm(),
                    new XElement(ItemNamespace + Resources.Messages.ru(), GetElementValue(Resources.Messages.qC(), ref holder)),
                    new XElement(ItemNamespace + Resources.Messages.aYm(), ToPrefixLength(GetElementValue(Resources.Messages.UN(), ref holder)))));
            }
            settings.Add(new XElement(ItemNamespace + Resources.Messages.Um(), enabled ? Resources.Messages.ck() : Resources.Messages.cJ()));

            // The token comes from the root's aYM() attribute and falls back to aW() when the
            // attribute is absent.
            await SendRequestAsync(baseUri,
                new XElement(ListNamespace + Resources.Messages.azL(),
                    new XElement(ListNamespace + Resources.Messages.azl(),
                        holder.Element7.Attribute(Resources.Messages.aYM())?.Value ?? Resources.Messages.aW()),
                    new XElement(ListNamespace + Resources.Messages.aUn(),
                        new XElement(ItemNamespace + Resources.Messages.aPe(), Resources.Messages.ck()),
                        settings)),
                ct, null, null);
        }
        else if (operationName == Resources.Messages.pZ())
        {
            // Every child of the root is mapped through CreateSourceElement, and the results are
            // sent together in one request.
            await SendRequestAsync(baseUri,
                new XElement(ListNamespace + Resources.Messages.azM(),
                    holder.Element7.Elements().Select(Predicates.Instance.CreateSourceElement)),
                ct, null, null);
        }
        else if (operationName == Resources.Messages.UF() || operationName == Resources.Messages.Ph())
        {
            // The second argument is true only for the Ph() operation. The profile is looked up by
            // profileIndex.
            EncoderToken profile = await GetProfileAsync(profileIndex, operationName == Resources.Messages.Ph(), ct, true);
            // The string cast yields null for a missing attribute, so the comparison fails and the
            // Media1 path in the else branch is used.
            if ((string?)holder.Element7.Attribute(Resources.Messages.aYt()) == Resources.Messages.Se())
            {
                // The element returned by BuildProfileXmlAsync is copied and renamed into
                // DataNamespace. The fields are written into this copy, and a null result throws.
                var configuration = new XElement(await BuildProfileXmlAsync(profile, ct)
                    ?? throw new InvalidOperationException(Resources.Messages.azm()))
                {
                    Name = DataNamespace + Resources.Messages.aXG()
                };
                // Each SetChildValue writes one field into the configuration itself or into a
                // nested child that FindChild locates.
                SetChildValue(FindChild(configuration, Resources.Messages.aYU()), Resources.Messages.PK(), GetElementValue(Resources.Messages.PK(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYU()), Resources.Messages.Pl(), GetElementValue(Resources.Messages.Pl(), ref holder));
                SetChildValue(configuration, Resources.Messages.UT(), GetElementValue(Resources.Messages.UT(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYu()), Resources.Messages.Uq(), GetElementValue(Resources.Messages.Uq(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYu()), Resources.Messages.Us(), GetElementValue(Resources.Messages.Us(), ref holder));
                // The UU() value is written only when the field is non-empty and the attribute
                // already exists; the attribute is never created.
                if (GetElementValue(Resources.Messages.UU(), ref holder).Length > 0)
                {
                    var attribute = configuration.Attribute(Resources.Messages.UU());
                    if (attribute != null)
                        attribute.Value = GetElementValue(Resources.Messages.UU(), ref holder);
                }
                // This variant is sent to the Media2 address taken from the session capabilities.
                await SendRequestAsync(Session.Capabilities.Media2,
                    new XElement(DataNamespace + Resources.Messages.azN(), configuration),
                    ct, null, null);
            }
            else
            {
                // In the Media1 variant, UU() is written as a child under the aXE() child rather
                // than as an attribute, and it is written without the non-empty check.
                var configuration = new XElement(await BuildConfigXmlAsync(profile, ct));
                SetChildValue(FindChild(configuration, Resources.Messages.aYU()), Resources.Messages.PK(), GetElementValue(Resources.Messages.PK(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYU()), Resources.Messages.Pl(), GetElementValue(Resources.Messages.Pl(), ref holder));
                SetChildValue(configuration, Resources.Messages.UT(), GetElementValue(Resources.Messages.UT(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYu()), Resources.Messages.Uq(), GetElementValue(Resources.Messages.Uq(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aYu()), Resources.Messages.Us(), GetElementValue(Resources.Messages.Us(), ref holder));
                SetChildValue(FindChild(configuration, Resources.Messages.aXE()), Resources.Messages.UU(), GetElementValue(Resources.Messages.UU(), ref holder));
                // The configuration is wrapped together with an extra azn() element set to ck().
                await SendRequestAsync(Media1,
                    new XElement(MetaNamespace + Resources.Messages.azN(),
                        configuration,
                        new XElement(MetaNamespace + Resources.Messages.azn(), Resources.Messages.ck())),
                    ct, null, null);
            }
        }
        else if (operationName == Resources.Messages.QA() || operationName == Resources.Messages.Qj())
        {
            // Only the five listed names are copied, in list order, and each is re-created in
            // ItemNamespace. Names missing from the root are skipped.
            var settings = new XElement(SchemaNamespace + Resources.Messages.aXq());
            foreach (string name in new[] { Resources.Messages.UV(), Resources.Messages.UW(), Resources.Messages.Uv(), Resources.Messages.Ux(), Resources.Messages.Uw() })
            {
                var element = FindChild(holder.Element7, name);
                if (element != null)
                    settings.Add(new XElement(ItemNamespace + name, element.Value));
            }
            // The video source token is resolved from profileIndex just before the request is
            // sent.
            await SendRequestAsync(Imaging,
                new XElement(SchemaNamespace + Resources.Messages.azO(),
                    new XElement(SchemaNamespace + Resources.Messages.axY(), await GetVideoSourceTokenAsync(profileIndex, ct)),
                    settings,
                    new XElement(SchemaNamespace + Resources.Messages.azn(), Resources.Messages.ck())),
                ct, null, null);
        }
        else if (operationName == Resources.Messages.pw() || operationName == Resources.Messages.pV())
        {
            // The remaining branches hand the parsed root to other methods. operationName is
            // forwarded where one method serves several operations.
            await WriteEntryAsync(operationName, profileIndex, holder.Element7, ct);
        }
        else if (operationName == Resources.Messages.pU())
        {
            await UpdateEntryAsync(profileIndex, holder.Element7, ct);
        }
        else if (operationName == Resources.Messages.Px())
        {
            await CommitChangeAsync(profileIndex, holder.Element7, ct);
        }
        else if (operationName == Resources.Messages.Ri() || operationName == Resources.Messages.Rk() || operationName == Resources.Messages.Rq())
        {
            await SaveItemAsync(operationName, profileIndex, holder.Element7, ct);
        }
        else if (operationName == Resources.Messages.pa())
        {
            await UpdateMotionAsync(profileIndex, holder.Element7, ct);
        }
        else if (operationName == Resources.Messages.RS())
        {
            await ApplyChangeAsync(profileIndex, holder.Element7, ct);
        }
        else
        {
            // An unmatched operation name throws only after the XML has been parsed, and no
            // request is sent.
            throw new InvalidOperationException(Resources.Messages.aYx());
        }
    }
}
