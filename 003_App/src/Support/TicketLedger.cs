using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Support;

/// <summary>
/// The tickets issued for user reports in this session, so an identical report gets its earlier
/// ticket back, and the recent sends, so a burst of reports is held back.
/// </summary>
internal sealed class TicketLedger
{
    /// <summary>How long an issued ticket answers an identical report.</summary>
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromHours(24);

    private static readonly TimeSpan SendWindow = TimeSpan.FromHours(1);

    private const int SendsPerWindow = 5;

    private readonly object sync = new();
    private readonly Dictionary<string, (string Ticket, DateTimeOffset At)> tickets = new();
    private readonly List<DateTimeOffset> sends = new();

    /// <summary>The same detail and text, up to case and spacing, give the same key.</summary>
    public static string MakeKey(string? detail, string text)
    {
        string normalized = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((detail ?? string.Empty) + "\n" + normalized)));
    }

    public string? FindTicket(string key, DateTimeOffset now)
    {
        lock (sync)
        {
            return tickets.TryGetValue(key, out var entry) && now - entry.At < TicketLifetime ? entry.Ticket : null;
        }
    }

    public bool CanSend(DateTimeOffset now)
    {
        lock (sync)
        {
            sends.RemoveAll(at => now - at >= SendWindow);
            return sends.Count < SendsPerWindow;
        }
    }

    /// <summary>Counts one send; with a key and a ticket, the ticket answers that key from now on.</summary>
    public void Record(string? key, string? ticket, DateTimeOffset now)
    {
        lock (sync)
        {
            sends.Add(now);
            if (key != null && ticket != null)
            {
                tickets[key] = (ticket, now);
            }
        }
    }
}
