using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace ErrorKinds;

/// <summary>Sends one request to a cloud store's REST API with its access token.</summary>
public static class TokenRequests
{
    /// <summary>
    /// Sends the request with the token as bearer, and gives the JSON answer, or null when the answer has no body.
    /// A refused request throws HttpRequestException carrying the store's name and the status.
    /// </summary>
    public static async Task<JsonNode?> SendJsonAsync(HttpClient http, HttpRequestMessage request, string token, string store, CancellationToken cancellationToken)
    {
        using (request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(store, null, response.StatusCode);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
        }
    }
}
