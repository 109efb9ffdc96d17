using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;
using Resources;

namespace ErrorKinds
{
    /// <summary>Клиент Яндекс.Диска (REST API v1).</summary>
    public sealed class DriveFolderStore : CloudProvider
    {
        private HttpClient http;
        private string accessToken;

        /// <summary>Инициализация соединения с Яндекс.Диском.</summary>
        public DriveFolderStore(HttpClient http, string access)
        {
            this.http = http;
            accessToken = access;
        }

        /// <summary>Обёртка запроса к API Яндекс.Диска.</summary>
        private Task<JsonNode?> SendAsync(HttpRequestMessage e, CancellationToken g) =>
            TokenRequests.SendJsonAsync(http, e, accessToken, Messages.OT(), g);

        /// <summary>Единый JSON-контент запроса с фиксированной кодировкой.</summary>
        private static StringContent ToJsonContent(JsonObject e) =>
            new StringContent(e.ToJsonString(), Encoding.UTF8, Messages.aTQ());

        /// <summary>Загружает файл, передавая параметры в заголовке запроса.</summary>
        public async Task UploadFileAsync(string e, byte[] g, CancellationToken h)
        {
            // The bytes are sent unchanged as the body, so the upload parameters cannot go in the
            // body as well.
            var k = new ByteArrayContent(g);
            k.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Messages.awH());
            var m = new HttpRequestMessage(HttpMethod.Post, Messages.awm())
            {
                Content = k
            };
            // The parameters travel as one JSON string in a request header, next to the raw body.
            m.Headers.Add(Messages.awN(), new JsonObject
            {
                [Messages.p()] = Messages.bo() + e,
                [Messages.aDt()] = Messages.awn(),
                [Messages.awO()] = true
            }.ToJsonString());
            await SendAsync(m, h).ConfigureAwait(false);
        }

        /// <summary>Отдаёт метаданные папок, проходя по всем страницам ответа.</summary>
        public async Task<IReadOnlyList<RemoteItem>> ListFoldersAsync(CancellationToken e)
        {
            var g = new List<RemoteItem>();
            var j = new HttpRequestMessage(HttpMethod.Post, Messages.awK())
            {
                Content = ToJsonContent(new JsonObject
                {
                    [Messages.p()] = Messages.aW()
                })
            };
            var k = await SendAsync(j, e).ConfigureAwait(false);
            // The first request and the continuation requests use different endpoints, and each
            // later page is fetched with the cursor field taken from the previous response.
            while (true)
            {
                // Only items whose type field equals the given value are kept. A page without the
                // array adds nothing.
                g.AddRange((k?[Messages.awk()] as JsonArray ?? new JsonArray())
                    .Where(static m => JsonFieldReader.ReadField(m!, Messages.awi()) == Messages.awJ())
                    .Select(static m => new RemoteItem(JsonFieldReader.ReadField(m!, Messages.awj())!, JsonFieldReader.ReadField(m!, Messages.pT())!)));
                // The loop ends unless the flag is literally true, so a null response or a missing
                // flag stops paging.
                if (k?[Messages.awL()]?.GetValue<bool>() != true) break;
                // A new request is built for each page because an HttpRequestMessage cannot be
                // sent twice.
                j = new HttpRequestMessage(HttpMethod.Post, Messages.awl())
                {
                    Content = ToJsonContent(new JsonObject { [Messages.awM()] = JsonFieldReader.ReadField(k!, Messages.awM()) })
                };
                k = await SendAsync(j, e).ConfigureAwait(false);
            }
            return g;
        }

        /// <summary>Полностью удаляет файл на Яндекс.Диске (без корзины).</summary>
        public Task CreateFolderAsync(RemoteItem e, CancellationToken g)
        {
            // The item's Id is sent as the path field. The task from SendAsync is returned without
            // awaiting it here.
            var h = new HttpRequestMessage(HttpMethod.Post, Messages.aTq())
            {
                Content = ToJsonContent(new JsonObject { [Messages.p()] = e.Id })
            };
            return SendAsync(h, g);
        }
    }
}
