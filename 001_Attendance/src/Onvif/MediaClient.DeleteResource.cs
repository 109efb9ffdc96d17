/*
 * Sends a best-effort request that deletes a token at the given URI, skipping empty tokens and
 * silently discarding invalid-operation, cancellation and HTTP failures.
 */
using System.Net.Http;
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient
{
    async Task DeleteResourceAsync(Uri uri, string token)
    {
            if (token.Length == 0)
                return;

            // This three-second timeout is the only cancellation source, so a slow endpoint ends
            // in OperationCanceledException, which the catch below swallows.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

            try
            {
                await SendRequestAsync(uri, new XElement(ExtraNamespace + Messages.axl(), new XElement(ExtraNamespace + Messages.axM(), token)), cts.Token);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or HttpRequestException)
            {
            }
    }
}
