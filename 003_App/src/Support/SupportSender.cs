using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;

namespace Support;

/// <summary>The hook's answer to one report; <see cref="Reached"/> is false when it did not answer.</summary>
internal sealed record SupportReply(SupportSendResult Result, string? Ticket, string? Group, string? Message, bool Reached);

/// <summary>Posts one report as JSON to the support hook and reads its answer.</summary>
internal static class SupportSender
{
    public static async Task<SupportReply> SendAsync(HttpClient http, Uri endpoint, SupportRequest request, CancellationToken token)
    {
        HttpResponseMessage response;
        try
        {
            using var content = new StringContent(request.ToJson().ToJsonString(), Encoding.UTF8, "application/json");
            response = await http.PostAsync(endpoint, content, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !token.IsCancellationRequested)
        {
            // No answer at all (no route, refused, timed out): the caller may queue the report.
            return new SupportReply(SupportSendResult.Unreachable, null, null, ex.Message, false);
        }

        using (response)
        {
            JsonObject? body = null;
            try
            {
                body = JsonNode.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false)) as JsonObject;
            }
            catch (JsonException)
            {
            }
            string? message = body?["message"]?.ToString() ?? response.ReasonPhrase;
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new SupportReply(SupportSendResult.RateLimited, null, null, message, true);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new SupportReply(SupportSendResult.Rejected, null, null, message, true);
            }
            return new SupportReply(SupportSendResult.Sent, body?["ticket"]?.ToString(), body?["group"]?.ToString(), message, true);
        }
    }
}
