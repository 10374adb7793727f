using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Lintel.LibraryServer;
using Lintel.Plugin.Api;
using Lintel.Plugin.Core;
using Xunit;

namespace Lintel.Plugin.Tests
{
    /// <summary>ApiClient against the library server stand-in, started in-process on a free loopback port.</summary>
    public sealed class ApiClientTests : IDisposable
    {
        private const string Token = "test-token";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lintel-api-" + Guid.NewGuid().ToString("N"));
        private readonly LibraryStandIn _server;
        private readonly ApiClient _client;

        public ApiClientTests()
        {
            // Port 0 lets the server pick a free port, so BaseUrl is only known after Start and
            // the client must be built afterwards. Server files live under this test's own folder.
            _server = new LibraryStandIn(0, Token, Path.Combine(_dir, "server"));
            _server.Start();
            _client = new ApiClient(_server.BaseUrl, Token);
        }

        public void Dispose()
        {
            _server.Dispose();
            // Dispose the server before the recursive delete, which removes its files and every
            // staged file.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task Publish_then_same_content_is_unchanged_and_new_content_is_version_2()
        {
            PublishIntentResult first = await PublishAsync("Door", "v1 bytes", "fp1");
            Assert.Equal(1, first.VersionNumber);
            Assert.False(first.ExistingItem);

            // The first publish's bytes and fingerprint again. This is a duplicate with no changes
            // on the same item, so nothing is uploaded.
            PublishIntentResult again = await _client.PublishIntentAsync(Intent("Door", Stage("v1 bytes"), "fp1"));
            Assert.True(again.Duplicate);
            Assert.True(again.NoChanges);
            Assert.Equal(first.ItemId, again.ItemId);

            // New content under the same name lands on the existing item as version 2 and resets
            // its status.
            PublishIntentResult second = await PublishAsync("Door", "v2 bytes", "fp2");
            Assert.Equal(2, second.VersionNumber);
            Assert.True(second.ExistingItem);
            Assert.True(second.StatusReset);
            Assert.Equal(first.ItemId, second.ItemId);

            // The version 1 bytes under another name. This is still a duplicate, but NoChanges
            // stays false and ExistingName points back to "Door".
            PublishIntentResult copy = await _client.PublishIntentAsync(Intent("Door Copy", Stage("v1 bytes"), "fp3"));
            Assert.True(copy.Duplicate);
            Assert.False(copy.NoChanges);
            Assert.Equal("Door", copy.ExistingName);
        }

        [Fact]
        public async Task Refusals_carry_the_server_message()
        {
            string content = Stage("declared bytes");
            PublishIntentResult intent = await _client.PublishIntentAsync(Intent("Window", content, "fp"));
            // The uploaded bytes differ from those hashed in the intent, so completing must fail
            // with the server's text.
            await ApiClient.UploadFileAsync(intent.Uploads.Content, Stage("other bytes"));
            var mismatch = await Assert.ThrowsAsync<HttpRequestException>(() => _client.CompleteVersionAsync(intent.VersionId));
            Assert.Contains("does not match", mismatch.Message);

            // Any token other than Token is refused, and the refusal names the token.
            var wrongToken = new ApiClient(_server.BaseUrl, "wrong");
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => wrongToken.GetEnrichmentCandidatesAsync(10));
            Assert.Contains("token", refused.Message);
        }

        // A family file of the Revit stand-in: one type, a 3D view and a body to draw.
        private const string ChairRfa = """
            { "isFamily": true, "types": [ { "name": "Chair" } ], "elements": [
              { "class": "Family", "id": 1, "category": "OST_GenericModel" },
              { "class": "View3D", "id": 2, "name": "View 1" },
              { "class": "Element", "id": 3, "category": "OST_GenericModel", "box": [0, 0, 0, 2, 1, 3] } ] }
            """;

        [Fact]
        public async Task Family_without_thumbnail_is_rendered_and_enriched_once()
        {
            // Published without a thumbnail, which makes it the single enrichment candidate.
            PublishIntentResult published = await PublishAsync("Chair", ChairRfa, "fpc", thumb: false);

            EnrichmentCandidate candidate = Assert.Single((await _client.GetEnrichmentCandidatesAsync(50)).Items);
            Assert.Equal(published.ItemId, candidate.ItemId);
            Assert.Equal("Chair", candidate.Name);

            DownloadInfo download = await _client.GetDownloadAsync(candidate.VersionId);
            Assert.Equal("family", download.Kind);
            string downloaded = Path.Combine(_dir, "downloaded.rfa");
            await ApiClient.DownloadFileAsync(download.Url, downloaded);
            Assert.Equal(ChairRfa, File.ReadAllText(downloaded));

            // As the enrich loop does: open the download, render it, upload the picture.
            _ = Models.Home; // the render stages under the tests' temporary home
            Document famDoc = new Application().OpenDocumentFile(downloaded);
            string thumb = FamilyPublisher.RenderThumbnailForDocument(famDoc, "lt-enrich-test");
            famDoc.Close(false);
            Assert.NotNull(thumb);
            // With a thumbnail in place the item no longer qualifies, so the candidate list
            // empties.
            await _client.UploadThumbnailAsync(candidate.ItemId, thumb);
            Assert.Empty((await _client.GetEnrichmentCandidatesAsync(50)).Items);
        }

        /// <summary>Intent, content and thumbnail upload, complete: the add-in's upload loop.</summary>
        private async Task<PublishIntentResult> PublishAsync(string name, string bytes, string fingerprint, bool thumb = true)
        {
            string content = Stage(bytes);
            PublishIntentResult intent = await _client.PublishIntentAsync(Intent(name, content, fingerprint));
            Assert.False(intent.Duplicate);
            await ApiClient.UploadFileAsync(intent.Uploads.Content, content);
            if (thumb) await ApiClient.UploadFileAsync(intent.Uploads.Thumbnail, Stage("png", ".png"));
            await _client.CompleteVersionAsync(intent.VersionId);
            return intent;
        }

        private static PublishIntentRequest Intent(string name, string contentPath, string fingerprint)
        {
            // ContentHash is the lowercase hex SHA-256 of the file (64 characters at any size),
            // and ContentSize is its byte count. Completing is checked against both.
            byte[] bytes = File.ReadAllBytes(contentPath);
            using (SHA256 sha = SHA256.Create())
                return new PublishIntentRequest
                {
                    Kind = "family",
                    Name = name,
                    RevitVersion = 2024,
                    ContentHash = string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))),
                    ContentSize = bytes.Length,
                    ContentFingerprint = fingerprint,
                    Category = "Doors",
                    Tags = new[] { "test" },
                };
        }

        private string Stage(string text, string extension = ".rfa")
        {
            // Each call writes a uniquely named file. The folder is created here because the
            // constructor only names it.
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + extension);
            Directory.CreateDirectory(_dir);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
