/*
 * Resolves camera media profiles by a one-based video source index and reads their configuration
 * from whichever media endpoint answers. GetVideoSourceTokenAsync turns the profile list into
 * distinct source keys. GetProfileByIndexAsync and GetProfileAsync filter profiles against the key
 * picked by index. FetchItemAsync sends the chosen profile's Configuration value to Media2 first
 * and then Media, collecting a configuration element and optional options. Each lookup calls
 * GetProfileListAsync again rather than sharing one result, and the class also sends property
 * updates and a PTZ stop command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Devices;
using Core;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>
    /// Sends one request to baseUri wrapping an element built from subject, href and etag; the
    /// response is not read.
    /// </summary>
    private async Task UpdatePropertyAsync(string subject, string href, string etag, CancellationToken cancellationToken)
    {
        await SendRequestAsync(
            baseUri,
            new XElement(
                ListNamespace + Resources.Messages.aZR(),
                BuildElement(ListNamespace + Resources.Messages.Xf(), subject, href, etag)),
            cancellationToken,
            null,
            null);
    }

    private async Task<string> GetVideoSourceTokenAsync(int index, CancellationToken cancellationToken)
    {
        var profiles = await GetProfileListAsync(cancellationToken);
        // Distinct collapses profiles sharing a source key, so several profiles on one source
        // count as a single index.
        var tokens = profiles
            .Select(Predicates.Instance.GetRecordKey)
            .Distinct()
            .ToArray();
        // The index is one-based, so with two distinct keys only 1 and 2 are accepted; 0,
        // negatives and 3 throw.
        if (index < 1 || index > tokens.Length)
        {
            throw new InvalidOperationException(Resources.Messages.aZr());
        }
        return tokens[index - 1];
    }

    private async Task<EncoderToken> GetProfileByIndexAsync(int index, CancellationToken cancellationToken)
    {
        var filter = new ConfiguredSourceFilter();
        filter.SourceToken = await GetVideoSourceTokenAsync(index, cancellationToken);
        var profiles = await GetProfileListAsync(cancellationToken);
        // Takes the first profile whose configured source equals the resolved key; when none
        // matches, it throws with DefaultValue.
        return profiles.FirstOrDefault(filter.MatchesConfiguredSource)
            ?? throw new InvalidOperationException(DefaultValue);
    }

    private async Task<ConfigurationDocument> FetchItemAsync(int index, CancellationToken cancellationToken)
    {
        var profile = await GetProfileByIndexAsync(index, cancellationToken);
        // Each media endpoint the session advertises contributes schema check results here, and
        // these are judged together before any configuration request.
        var capabilityChecks = new List<bool?>();
        if (Session.Capabilities.Media is not null)
        {
            capabilityChecks.Add(await CheckSchemaAsync(MetaNamespace, Resources.Messages.aZS(), cancellationToken));
        }
        if (Session.Capabilities.Media2 is not null)
        {
            capabilityChecks.Add(await CheckSchemaAsync(DataNamespace, Resources.Messages.aZS(), cancellationToken));
            // This extra Media2 check adds an entry only when its result is true, so a false or
            // null result adds nothing; it can keep the fetch from being refused but never causes
            // a refusal.
            if ((await CheckSchemaAsync(DataNamespace, Resources.Messages.ph(), cancellationToken)).GetValueOrDefault())
            {
                capabilityChecks.Add(true);
            }
        }
        // Only when at least one check was collected and all satisfy IsExplicitlyFalse is the
        // fetch refused; with neither capability present the list is empty and this step passes.
        if (capabilityChecks.Count > 0 && capabilityChecks.All(Predicates.Instance.IsExplicitlyFalse))
        {
            throw new InvalidOperationException(DefaultValue);
        }
        Exception? lastError = null;
        // Media2 is tried before Media, and an endpoint the session lacks is skipped.
        foreach (var (endpointUri, endpointNamespace) in new (Uri, XNamespace)[]
        {
            (Session.Capabilities.Media2, DataNamespace),
            (Session.Capabilities.Media, MetaNamespace)
        })
        {
            if (endpointUri is null)
            {
                continue;
            }
            try
            {
                XElement configurationElement;
                if (endpointNamespace == DataNamespace)
                {
                    var document = await SendRequestAsync(
                        endpointUri,
                        new XElement(
                            endpointNamespace + Resources.Messages.aZs(),
                            new XElement(endpointNamespace + Resources.Messages.aXY(), profile.Configuration)),
                        cancellationToken,
                        null,
                        null);
                    // First throws InvalidOperationException when no child satisfies
                    // IsDataElement, and the outer catch then moves on to the next endpoint.
                    configurationElement = GetFirstDeviceChild(document).Elements().First(Predicates.Instance.IsDataElement);
                }
                else
                {
                    var document = await SendRequestAsync(
                        endpointUri,
                        new XElement(
                            endpointNamespace + Resources.Messages.aZT(),
                            new XElement(endpointNamespace + Resources.Messages.aXY(), profile.Configuration)),
                        cancellationToken,
                        null,
                        null);
                    // As with Media2, a missing primary media element throws and falls through to
                    // the next endpoint.
                    configurationElement = GetFirstDeviceChild(document).Elements().First(Predicates.Instance.IsPrimaryMediaElement);
                }
                XElement? optionsElement = null;
                // Failure to fetch options is tolerated, leaving optionsElement null; an auth
                // refusal is not caught here and ends the whole fetch.
                try
                {
                    var document = await SendRequestAsync(
                        endpointUri,
                        new XElement(
                            endpointNamespace + Resources.Messages.aZt(),
                            new XElement(endpointNamespace + Resources.Messages.aXY(), profile.Configuration)),
                        cancellationToken,
                        null,
                        null);
                    // FirstOrDefault leaves optionsElement null when the response holds no child
                    // element.
                    optionsElement = GetFirstDeviceChild(document).Elements().FirstOrDefault();
                }
                catch (InvalidOperationException exception) when (!AuthRefusalGuard.IsAuthRefusal(exception))
                {
                }
                // Returns from the first endpoint that yields a configuration, so Media is never
                // queried once Media2 succeeds.
                return new ConfigurationDocument(endpointUri, endpointNamespace, configurationElement, optionsElement);
            }
            catch (InvalidOperationException exception) when (!AuthRefusalGuard.IsAuthRefusal(exception))
            {
                lastError = exception;
            }
        }
        // Reached when every endpoint failed or none existed; the inner exception is the last
        // failure, or null when no endpoint was tried.
        throw new InvalidOperationException(DefaultValue, lastError);
    }

    /// <summary>
    /// Interrompe qualquer movimento PTZ em andamento.
    /// </summary>
    /// <param name="profileToken">Token do perfil de mídia usado no comando.</param>
    /// <param name="cancellationToken">Token para cancelar a chamada remota.</param>
    /// <returns>Task concluída quando a instrução for enviada.</returns>
    public async Task StopAsync(string profileToken, CancellationToken cancellationToken)
    {
        // Both flags are sent as true on the PTZ endpoint.
        await SendRequestAsync(
            PtzEndpoint,
            new XElement(
                ResultNamespace + Resources.Messages.aby(),
                new XElement(ResultNamespace + Resources.Messages.aXv(), profileToken),
                new XElement(ResultNamespace + Resources.Messages.aYc(), true),
                new XElement(ResultNamespace + Resources.Messages.aYD(), true)),
            cancellationToken,
            null,
            null);
    }

    private async Task<EncoderToken> GetProfileAsync(int index, bool requireEncoder, CancellationToken cancellationToken, bool useSecond)
    {
        var filter = new EncodedSourceFilter();
        filter.RequireEncoder = requireEncoder;
        filter.SourceToken = await GetVideoSourceTokenAsync(index, cancellationToken);
        var matches = (await GetProfileListAsync(cancellationToken))
            .Where(filter.MatchesEncodedSource)
            .ToArray();
        // useSecond picks the second matching profile, so it needs at least two matches; otherwise
        // the message suffix names which position was missing.
        var position = useSecond ? 1 : 0;
        if (position >= matches.Length)
        {
            throw new InvalidOperationException(Resources.Messages.aZU() + (useSecond ? Resources.Messages.aZV() : Resources.Messages.aZu()));
        }
        return matches[position];
    }
}
