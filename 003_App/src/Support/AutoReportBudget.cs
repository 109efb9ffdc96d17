using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Support;

/// <summary>
/// The daily budget of automatic error reports: each fingerprint may be sent a few times a day,
/// and all of them together a bounded number of times. Kept as JSON between runs.
/// </summary>
internal sealed class AutoReportBudget
{
    private const int PerFingerprint = 3;

    private const int PerDay = 20;

    private DateTime day;
    private readonly Dictionary<string, int> counts = new();

    /// <summary>The same error of the same build gives the same fingerprint in every run.</summary>
    public static string Fingerprint(Installer installer, string typeName, string stack) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installer.Version + "\n" + typeName + "\n" + stack)))[..16];

    /// <summary>An absent or unreadable state starts an empty budget.</summary>
    public static AutoReportBudget Parse(string? json)
    {
        var budget = new AutoReportBudget();
        if (json == null)
        {
            return budget;
        }
        try
        {
            JsonObject state = JsonNode.Parse(json)!.AsObject();
            budget.day = DateTime.ParseExact(state["day"]!.GetValue<string>(), "yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, JsonNode?> entry in state["counts"]!.AsObject())
            {
                budget.counts[entry.Key] = entry.Value!.GetValue<int>();
            }
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException or NullReferenceException)
        {
            return new AutoReportBudget();
        }
        return budget;
    }

    /// <summary>Spends one report of <paramref name="hash"/> today and gives how many of it were
    /// spent today; null when the budget is used up.</summary>
    public int? TryConsume(string hash, DateTime today)
    {
        if (today.Date != day)
        {
            day = today.Date;
            counts.Clear();
        }
        int spent = counts.GetValueOrDefault(hash);
        if (spent >= PerFingerprint || counts.Values.Sum() >= PerDay)
        {
            return null;
        }
        counts[hash] = spent + 1;
        return spent + 1;
    }

    public string Serialize()
    {
        var state = new JsonObject();
        foreach (KeyValuePair<string, int> entry in counts)
        {
            state[entry.Key] = entry.Value;
        }
        return new JsonObject
        {
            ["day"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["counts"] = state,
        }.ToJsonString();
    }
}
