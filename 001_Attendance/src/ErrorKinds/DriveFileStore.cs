using System;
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
    /// <summary>Клиент Google Drive API v3.</summary>
    public sealed class DriveFileStore : CloudProvider
    {
        private HttpClient http;
        private string accessToken;
        private const string FilesEndpoint = "https://www.googleapis.com/drive/v3/files";
        private string rootFolderId;

        /// <summary>Инициализация — плоский HttpClient+Bearer; маркер обновляется извне.</summary>
        public DriveFileStore(HttpClient http, string access)
        {
            this.http = http;
            accessToken = access;
        }

        /// <summary>Обёртка запроса к Drive API.</summary>
        private Task<JsonNode?> SendAsync(HttpRequestMessage e, CancellationToken g)
            => TokenRequests.SendJsonAsync(http, e, accessToken, Messages.Os(), g);

        /// <summary>Возвращает маркер корневой папки, создавая её при отсутствии.</summary>
        private async Task<string> GetRootFolderIdAsync(CancellationToken e)
        {
            // The folder id is cached for the life of the instance, so only the first call sends
            // the lookup and possibly the create request.
            if (rootFolderId != null) return rootFolderId;
            var h = Uri.EscapeDataString(Messages.awc());
            var i = await SendAsync(new HttpRequestMessage(HttpMethod.Get,
                Messages.awD() + h + Messages.awd()), e).ConfigureAwait(false);
            // Only the first match is used. An empty or missing id falls through to creating a new
            // folder rather than being cached.
            if (i?[Messages.awE()] is JsonArray j && j.Count > 0)
            {
                var m = JsonFieldReader.ReadField(j[0]!, Messages.G());
                if (!string.IsNullOrEmpty(m)) return rootFolderId = m;
            }
            // This is reached when the lookup returned no array, an empty array, or a first item
            // without an id.
            var q = await SendAsync(new HttpRequestMessage(HttpMethod.Post, Messages.awe())
            {
                Content = new StringContent(Messages.awF(), Encoding.UTF8, Messages.aTQ())
            }, e).ConfigureAwait(false);
            // The id from the create response is cached so later calls skip both requests.
            return rootFolderId = JsonFieldReader.ReadField(q!, Messages.G())!;
        }

        /// <summary>Загружает файл в корневую папку одним multipart-запросом.</summary>
        public async Task UploadAsync(string e, byte[] g, CancellationToken h)
        {
            // The folder is resolved first because the metadata part must carry its id as the
            // single parent.
            var parent = await GetRootFolderIdAsync(h).ConfigureAwait(false);
            var j = new JsonObject
            {
                [Messages.pT()] = e,
                [Messages.awg()] = new JsonArray(parent)
            };
            var k = new StringContent(j.ToJsonString(), Encoding.UTF8, Messages.aTQ());
            var m = new ByteArrayContent(g);
            m.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(Messages.awH());
            // Parts are written in the order added, so the metadata part comes first and the file
            // bytes second.
            var n = new MultipartContent(Messages.awh()) { k, m };
            await SendAsync(new HttpRequestMessage(HttpMethod.Post, Messages.awI()) { Content = n }, h).ConfigureAwait(false);
        }

        /// <summary>Отдаёт метаданные файлов из корневой папки.</summary>
        public async Task<IReadOnlyList<RemoteItem>> ListFilesAsync(CancellationToken e)
        {
            var folderId = await GetRootFolderIdAsync(e).ConfigureAwait(false);
            // The folder id is joined into the query before escaping, so the whole query is
            // escaped once as one value.
            var fi = Uri.EscapeDataString(Messages.GU() + folderId + Messages.awf());
            var fj = await SendAsync(new HttpRequestMessage(HttpMethod.Get,
                Messages.awD() + fi + Messages.awG()), e).ConfigureAwait(false);
            // A response without the array gives an empty list rather than null.
            return (fj?[Messages.awE()] as JsonArray ?? new JsonArray())
                .Select(static m => new RemoteItem(JsonFieldReader.ReadField(m!, Messages.G())!, JsonFieldReader.ReadField(m!, Messages.pT())!))
                .ToArray();
        }

        /// <summary>Полностью удаляет файл через Drive Files API (без корзины).</summary>
        public Task DeleteAsync(RemoteItem e, CancellationToken g)
            => SendAsync(new HttpRequestMessage(HttpMethod.Delete, Messages.aTp() + System.Uri.EscapeDataString(e.Id)), g);
    }
}
