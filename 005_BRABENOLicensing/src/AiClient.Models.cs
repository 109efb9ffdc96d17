/*
 * Records for an AI account: prepaid flag, balance, per-module prices, usage entries and top-ups.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BRABENO.Licensing;
public sealed record AiPrice(string Module, long Vnd, string Unit);
public sealed record AiUsageItem(
    string Id, long At, string Module, string Status,
    bool Billable, string BillReason, long ChargeVnd);
public sealed record AiAccount(
    bool Prepaid,
    long BalanceVnd,
    IReadOnlyList<AiPrice> Prices,
    IReadOnlyList<AiUsageItem> Usage,
    IReadOnlyList<AiWalletTx> Topups)
{
    /// <summary>
    /// Snake-case naming maps, for example, BalanceVnd to balance_vnd.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };
}
