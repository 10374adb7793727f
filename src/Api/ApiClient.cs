using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Lintel.Plugin.Api
{
    /// <summary>
    /// The Calrerix library API. Calls under /api/ carry the page's token as a Bearer header;
    /// the upload and download URLs the server hands out are used as they are, without it.
    /// A refused call throws with the server's own message, which the upload and enrich loops
    /// show to the user.
    /// </summary>
    internal sealed class ApiClient
    {
        // One HttpClient for the process: a client per call would exhaust sockets on long runs.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Camel case on write and case-insensitive on read, so the PascalCase DTO properties match
        /// the server's camelCase keys both ways.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        private readonly string _baseUrl;
        private readonly string _token;

        public ApiClient(string baseUrl, string token)
        {
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _token = token;
        }

        public Task<PublishIntentResult> PublishIntentAsync(PublishIntentRequest request) =>
            SendAsync<PublishIntentResult>(HttpMethod.Post, "/api/publish/intent",
                new StringContent(JsonSerializer.Serialize(request, Json), Encoding.UTF8, "application/json"));

        public Task CompleteVersionAsync(Guid versionId) =>
            SendAsync<object>(HttpMethod.Post, $"/api/versions/{versionId}/complete", null);

        public Task<EnrichmentList> GetEnrichmentCandidatesAsync(int limit) =>
            SendAsync<EnrichmentList>(HttpMethod.Get, $"/api/enrichment/candidates?limit={limit}", null);

        public Task<DownloadInfo> GetDownloadAsync(Guid versionId) =>
            SendAsync<DownloadInfo>(HttpMethod.Get, $"/api/versions/{versionId}/download", null);

        public Task UploadThumbnailAsync(Guid itemId, string path) =>
            SendAsync<object>(HttpMethod.Put, $"/api/items/{itemId}/thumbnail", FileContent(path));

        public static async Task UploadFileAsync(string url, string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = FileContent(path) })
            using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                await EnsureOkAsync(response).ConfigureAwait(false);
        }

        public static async Task DownloadFileAsync(string url, string path)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams into the
            // file instead of being buffered in memory first.
            using (HttpResponseMessage response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                       .ConfigureAwait(false))
            {
                await EnsureOkAsync(response).ConfigureAwait(false);
                // The file is created only after the status check, so a refused download never
                // creates or truncates it.
                using (FileStream file = File.Create(path))
                    await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string route, HttpContent content)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + route) { Content = content })
            {
                // The token goes on each request, not on the shared client, because the static
                // upload and download calls use the same client and must send none.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    await EnsureOkAsync(response).ConfigureAwait(false);
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty body yields default(T), so typed calls can return null.
                    return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, Json);
                }
            }
        }

        private static HttpContent FileContent(string path)
        {
            // The file stays open until the content is disposed, which happens when the request
            // carrying it is disposed.
            var content = new StreamContent(File.OpenRead(path));
            content.Headers.ContentType = new MediaTypeHeaderValue(
                path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "application/octet-stream");
            return content;
        }

        // A refusal's body is {"error": "..."}; that text becomes the exception message.
        private static async Task EnsureOkAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode) return;
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            string message = null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                    if (doc.RootElement.TryGetProperty("error", out JsonElement error)) message = error.GetString();
            }
            catch (JsonException)
            {
                // Not JSON (a proxy page, say): fall back to the status line.
            }
            // With no "error" text, the message is the status line, e.g. "502 Bad Gateway".
            throw new HttpRequestException(message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }
    }
}
