/*
 * Subscribes to the camera's event service and turns its notifications into an async stream of
 * EventMessage values. It creates a pull-point subscription with a 60-second lifetime and then
 * loops: it renews the subscription every 25 seconds, pulls a short batch of messages, yields each
 * one, and waits 250 ms. The subscription's reference parameters are sent with every renew, pull
 * and unsubscribe request. When the loop ends for any reason, the finally block tries to
 * unsubscribe.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using CamDiscovery;

namespace Onvif;

public sealed partial class MediaClient
{
    /// <summary>Gets a live stream of decoded ONVIF event messages by polling <c>PullMessages</c>.</summary>
    /// <param name="cancellationToken">The token that stops the polling loop.</param>
    public async IAsyncEnumerable<EventMessage> WatchEventsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Throws before any request is sent if Session is null or has no events URL.
        Uri eventsUrl = Session?.Capabilities.Events ?? throw new InvalidOperationException("The camera does not advertise an events service.");
        XDocument created = await SendRequestAsync(eventsUrl, new XElement(ScopeNamespace + "CreatePullPointSubscription", new XElement(ScopeNamespace + "InitialTerminationTime", "PT60S")), cancellationToken, string.Concat(ScopeNamespace.NamespaceName, "/CreatePullPointSubscription"));
        XElement reference = created.Descendants(ScopeNamespace + "SubscriptionReference").FirstOrDefault() ?? throw new InvalidOperationException("The camera did not return a pull-point subscription.");
        string address = reference.Element(ExtensionNamespace + "Address")?.Value ?? string.Empty;
        Uri pullUrl = ResolveUri(address) ?? throw new InvalidOperationException("The pull-point address is invalid.");
        // Copied once into an array so the same elements go with every later request. If the
        // element is missing, the array is empty.
        XElement[] references = reference.Element(ExtensionNamespace + "ReferenceParameters")?.Elements().ToArray() ?? [];
        // A 25-second renewal against a 60-second termination leaves a wide margin. For example, a
        // subscription made at t=0 is renewed on the first pass at or after t=25.
        DateTimeOffset renewAt = DateTimeOffset.UtcNow.AddSeconds(25);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (DateTimeOffset.UtcNow >= renewAt)
                {
                    // The renew response is ignored. A failure here leaves the loop, and the
                    // finally block still unsubscribes.
                    await SendRequestAsync(pullUrl, new XElement(VersionNamespace + "Renew", new XElement(VersionNamespace + "TerminationTime", "PT60S")), cancellationToken, null, references);
                    renewAt = DateTimeOffset.UtcNow.AddSeconds(25);
                }

                XDocument pulled = await SendRequestAsync(pullUrl, new XElement(ScopeNamespace + "PullMessages", new XElement(ScopeNamespace + "Timeout", "PT0.25S"), new XElement(ScopeNamespace + "MessageLimit", 50)), cancellationToken, string.Concat(ScopeNamespace.NamespaceName, "/PullMessages"), references);
                foreach (XElement message in pulled.Descendants(VersionNamespace + "NotificationMessage"))
                {
                    // All Data items are joined with spaces. For example, the values "true" and
                    // "1" become "true 1".
                    string payload = string.Join(" ", message.Descendants(ItemNamespace + "Data").Select(static item => item.Value));
                    // The timestamp is the local time the message was received, not a time taken
                    // from the camera. Payloads are cut to 1000 characters.
                    yield return new EventMessage(DateTimeOffset.Now, FindDescendantText(message, "Topic"), payload.Length > 1000 ? payload[..1000] : payload);
                }

                // Cancelling during this delay throws OperationCanceledException instead of ending
                // the loop quietly.
                await Task.Delay(250, cancellationToken);
            }
        }
        finally
        {
            using CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(3));
            try
            {
                // Uses its own 3-second token because the caller's token may already be cancelled.
                // This also runs when the consumer stops enumerating early.
                await SendRequestAsync(pullUrl, new XElement(VersionNamespace + "Unsubscribe"), cleanup.Token, null, references);
            }
            catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or InvalidOperationException)
            {
            }
        }
    }
}
