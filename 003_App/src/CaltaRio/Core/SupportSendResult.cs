namespace CaltaRio.Core;

/// <summary>How the support hook answered one report.</summary>
public enum SupportSendResult
{
    /// <summary>Accepted; the reply carries the ticket.</summary>
    Sent,
    /// <summary>The hook asks for a later retry (HTTP 429).</summary>
    RateLimited,
    /// <summary>The hook answered with any other failure status.</summary>
    Rejected,
    /// <summary>The hook did not answer (no connection, timeout).</summary>
    Unreachable,
}
